/*
 * Immutable positional records that carry the request bodies for card actions: creating a card by
 * title, saving a full card with its rules and base update time, adding a chart mark, and setting
 * text, strategy or image.
 */
using System;
using System.Collections.Generic;
using FuturesTester.Web.Cards;

public sealed record CardCreateRequest(string Title);

public sealed record CardSaveRequest(
    string   Title,
    string   Status,
    string   Description,
    IReadOnlyList<CardRule> Rules,
    DateTime BaseUpdatedUtc);

public sealed record CardMarkRequest(
    string Instrument, string Tf, long Ms, string Text);

public sealed record CardTextRequest(string Text);

public sealed record CardStrategyRequest(string Strategy);

// The case image arrives from the client as a data URL.
public sealed record CardImageRequest(string DataUrl, string Caption);
