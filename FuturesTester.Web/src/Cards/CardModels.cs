using System;
using System.Collections.Generic;

namespace FuturesTester.Web.Cards;

/// <summary>Immutable view of a strategy card.</summary>
public sealed record StrategyCard(
    string Id,
    string Title,
    string Status,
    string Description,
    IReadOnlyList<CardRule> Rules,
    IReadOnlyList<CardMark> Marks,
    IReadOnlyList<CardImage> Images,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    string? Strategy = null);

/// <summary>Lightweight projection of a card with item counts.</summary>
public sealed record CardSummary(
    string Id,
    string Title,
    string Status,
    DateTime UpdatedUtc,
    int Rules,
    int RulesApproved,
    int Marks,
    int Images,
    string? Strategy = null);

/// <summary>Raised when a card update conflicts with the stored version.</summary>
public sealed class CardConflictException : Exception
{
    /// <summary>
    /// Only a message is carried, with no inner exception or version fields, so any detail a caller
    /// needs about the conflicting card version has to be written into the message text.
    /// </summary>
    public CardConflictException(string message) : base(message) { }
}
