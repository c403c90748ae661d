using FuturesTester.Engine.Execution;

namespace FuturesTester.Web.Lab;

/// <summary>
/// One gesture of the account journal, taken after minute Index closed. Entry carries the order of
/// an Entry; the tick fields carry a Bracket or Amend (null = unchanged); Strict the mode of a
/// Strict action; Robot and RobotSettings a robot switch (null Robot = robot off). Seen and Note
/// belong to a hand Entry.
/// </summary>
public sealed record LabAction(
    int Index,
    LabActionKind Kind,
    EntryRequest? Entry = null,
    int? PriceTicks = null,
    int? StopTicks = null,
    int? TargetTicks = null,
    int? Quantity = null,
    bool Strict = false,
    string? Robot = null,
    IReadOnlyDictionary<string, string>? RobotSettings = null,
    LabOrderSeen? Seen = null,
    LabTradeNote? Note = null);
