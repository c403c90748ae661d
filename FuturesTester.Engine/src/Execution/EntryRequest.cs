/*
 * Immutable request for an entry: side, kind, quantity, an optional entry price in ticks, a stop
 * and targets.
 */
namespace FuturesTester.Engine.Execution;

public sealed record EntryRequest(
    TradeSide Side,
    EntryKind Kind,
    int Quantity,
    int? EntryPriceTicks,
    int StopPriceTicks,
    IReadOnlyList<ProfitTarget> Targets,
    bool LegsFromFill = false);
