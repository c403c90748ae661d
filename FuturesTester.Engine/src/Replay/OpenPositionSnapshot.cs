/*
 * Immutable open-position state with side, size and entry in ticks, plus nullable last-bar prices
 * and dollar estimates that may be unknown.
 */
using FuturesTester.Engine.Execution;

namespace FuturesTester.Engine.Replay;

public sealed record OpenPositionSnapshot(
    TradeSide Side,
    int Quantity,
    int EntryPriceTicks,
    long? LastBarMs,
    int? LastPriceTicks,
    int? WorstPriceTicks,
    decimal? UnrealizedAtLastDollars,
    decimal? ConservativeUnrealizedDollars);
