using System.Text.Json;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web.Cards;

/// <summary>
/// Пометка на свечке: привязана к моменту/инструменту/тф свечки графика,
/// не к строке и не к правилу.
/// </summary>
public sealed record CardMark(
    string Id, string Instrument, string Tf, long Ms,
    string Text, DateTime CreatedUtc);

/// <summary>
/// File and Caption are stored as given; nothing here checks them.
/// </summary>
public sealed record CardImage(
    string Id, string File, string Caption, DateTime CreatedUtc);

/// <summary>
/// Status is plain text with no fixed set here; Comment and By may be null.
/// </summary>
public sealed record CardRule(
    string Id, string Text, string Status,
    string? Comment, string? By);

/// <summary>Что отправляет GUI: заголовок, статус, описание и строки правил.</summary>
public sealed record CardUpdate(
    string Title, string? Status, string? Description,
    IReadOnlyList<CardRule> Rules);
