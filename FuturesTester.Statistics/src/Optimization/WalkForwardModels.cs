using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Statistics.Optimization;

/// <summary>
/// Everything the walk-forward loop needs: the optimization setup (scoped by
/// <see cref="From"/> and <see cref="To"/> to the whole period walked forward), each candidate's fully built
/// strategy and settings, the registry and code version to record under, and the options.
/// </summary>
/// <param name="Strategy">The display name of the strategy.</param>
/// <param name="Bars">The contract bars of the whole period walked forward.</param>
/// <param name="Base">The parameter set a single argument varies around.</param>
/// <param name="Ranges">The parameters swept on the train period.</param>
/// <param name="Build">A parameter set to the strategy definition it runs.</param>
/// <param name="Settings">A parameter set to the run settings - which contracts and period it covers.</param>
/// <param name="From">The first date of the whole period.</param>
/// <param name="To">The last date of the whole period.</param>
/// <param name="Registry">Where the run is recorded.</param>
/// <param name="CodeVersion">The repository commit the run's provenance is stamped with.</param>
/// <param name="Options">The two windows and the optimization target.</param>
/// <param name="Parallelism">How many runs to execute at once; null for all cores.</param>
/// <param name="MoreRanges">Parameter sets besides <paramref name="Ranges"/>; null for just that set.</param>
public sealed record WalkForwardSetup(
    string Strategy,
    IReadOnlyDictionary<ContractSymbol, Bar[]> Bars,
    IReadOnlyDictionary<string, string> Base,
    IReadOnlyList<ParameterRange> Ranges,
    Func<IReadOnlyDictionary<string, string>, StrategyDefinition> Build,
    Func<IReadOnlyDictionary<string, string>, RunSettings> Settings,
    DateOnly From,
    DateOnly To,
    RunRegistry Registry,
    string CodeVersion,
    WalkForwardOptions Options,
    int? Parallelism = null,
    IReadOnlyList<IReadOnlyList<ParameterRange>>? MoreRanges = null);

/// <summary>
/// One fold of a walk-forward: the set that won on the train period, and how it then did on the test
/// period that followed.
/// </summary>
/// <param name="TrainFrom">The first date the parameters were chosen over.</param>
/// <param name="TrainTo">The last date the parameters were chosen over.</param>
/// <param name="TestFrom">The first date they were then held fixed across.</param>
/// <param name="TestTo">The last date they were then held fixed across.</param>
/// <param name="Chosen">The winning parameter set.</param>
/// <param name="TrainTrades">The win's trades over the train period.</param>
/// <param name="TrainExpectancy">The win's per-trade expectancy over the train period - the target's value.</param>
/// <param name="TestTrades">The win's trades over the test period.</param>
/// <param name="TestNet">The win's net over the test period.</param>
/// <param name="TestExpectancy">The win's per-trade expectancy over the test period - the out-of-sample measurement of <see cref="Chosen"/> itself.</param>
public sealed record WalkForwardWindow(
    DateOnly TrainFrom,
    DateOnly TrainTo,
    DateOnly TestFrom,
    DateOnly TestTo,
    IReadOnlyDictionary<string, string> Chosen,
    int TrainTrades,
    decimal TrainExpectancy,
    int TestTrades,
    decimal TestNet,
    decimal TestExpectancy);

/// <summary>
/// What a walk-forward found - whether the in-sample edge the optimization reports is out-of-sample.
/// The statistics are over the test periods alone, which is the out-of-sample data: no window's test
/// contains the data its parameters were chosen on.
/// </summary>
/// <param name="Windows">The folds, in chronological order.</param>
/// <param name="Trades">The test periods' trades, all together - the overall out-of-sample sample.</param>
/// <param name="Net">The test periods' net.</param>
/// <param name="Expectancy">The test periods' per-trade expectancy.</param>
/// <param name="TStat">The one-sample t-statistic of the test periods' per-trade P/L against zero.</param>
/// <param name="PositiveShare">The share of test trades that won.</param>
/// <param name="Efficiency">
/// The out-of-sample share of the in-sample edge: the net over the test periods, over the same number quoted
/// in-sample. 1 is a fully maintained edge; near or below 0 the optimization bought a past that did not carry
/// forward. Zero when there is no positive in-sample edge to carry forward.
/// </param>
public sealed record WalkForwardResult(
    IReadOnlyList<WalkForwardWindow> Windows,
    int Trades,
    decimal Net,
    decimal Expectancy,
    double TStat,
    double PositiveShare,
    double Efficiency);
