/*
 * Immutable record of an entry's planned price, initial stop and profit targets, all in ticks.
 */
namespace FuturesTester.Engine.Execution;

public sealed record EntryPlan(
    int PlannedEntryPriceTicks,
    int InitialStopPriceTicks,
    IReadOnlyList<ProfitTarget> Targets);
