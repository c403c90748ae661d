/*
 * Immutable record of one fill: bar open time, price in ticks, quantity, side, reason and dollar
 * amounts; the entry-specific fields default to null.
 */
namespace FuturesTester.Engine.Execution;

public sealed record ExecutionFill(
    long BarOpenMs,
    int PriceTicks,
    int Quantity,
    TradeSide Side,
    FillReason Reason,
    decimal GrossDollars,
    decimal CommissionDollars,
    EntryKind? EntryKind = null,
    long? EntrySubmittedAtMs = null,
    EntryPlan? Plan = null);
