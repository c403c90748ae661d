/*
 * Pairs one calendar date with a read-only list of its trades.
 */
using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics;

public sealed record LayerDay(
    DateOnly Date,
    IReadOnlyList<TradeRecord> Trades);
