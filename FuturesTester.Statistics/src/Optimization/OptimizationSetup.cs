using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;

namespace FuturesTester.Statistics.Optimization;

/// <summary>
/// The fixed inputs of an optimization / walk-forward run: the strategy, the bars, the period, the registry,
/// the versions and the statistics policy (minimum trades).
/// </summary>
public sealed record OptimizationSetup(
    string Strategy,
    IReadOnlyDictionary<ContractSymbol, Bar[]> Bars,
    IReadOnlyDictionary<string, string> Base,
    IReadOnlyList<ParameterRange> Ranges,
    Func<IReadOnlyDictionary<string, string>, StrategyDefinition> Build,
    Func<IReadOnlyDictionary<string, string>, RunSettings> Settings,
    DateOnly From,
    DateOnly To,
    string Forward,
    RunRegistry Registry,
    string CodeVersion,
    int MinTrades = 30,
    int? Parallelism = null)
{
    /// <summary>An optional continuous series; when set, the run uses it instead of <see cref="Bars"/>.</summary>
    public ContinuousSeries? Series { get; init; }

    /// <summary>
    /// Picks the bar source for one period. A set Series always wins over Bars, and that path
    /// passes no cache, so the given cache is used only for the per-contract run. Callers keep
    /// passing a cache either way; with Series set it is ignored.
    /// </summary>
    internal SegmentedRunResult RunOf(
        DateOnly from, DateOnly to, StrategyDefinition definition, RunSettings raw, SegmentedRunCache cache) =>
        Series is not null
            ? SegmentedRunner.Run(Series, from, to, definition.Factory, raw, cache: null)
            : SegmentedRunner.Run(Bars, from, to, definition.Factory, raw, cache: cache);
}
