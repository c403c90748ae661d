using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;

namespace FuturesTester.Statistics;

public static partial class StrategyTestRunner
{
    /// <summary>
    /// The run both overloads share: the period whole, or split into backtest and forward (and, when
    /// asked and the split has three parts, the final check); each part is tallied, recorded and given
    /// its Monte Carlo.
    /// </summary>
    private static StrategyTestResult Run(
        Func<DateOnly, DateOnly, RunSettings, SegmentedRunResult> runOf,
        Func<DateOnly, DateOnly, ContinuousSeries> seriesOf,
        StrategyDefinition strategy,
        DateOnly from,
        DateOnly to,
        string? forward,
        RunSettings settings,
        RunRegistry registry,
        int simulations,
        string codeVersion,
        bool includeFinal)
    {
        var split = string.IsNullOrWhiteSpace(forward) ? null : ForwardSplit.Parse(forward);
        var periods = split?.Split(from, to);

        // The strategy runs without the account's balance rules; the account layer plays
        // the full profile over its trades.
        var raw = settings with
        {
            Account = settings.Profile.TradeRulesOnly,
            DailyLossMode = DailyLossMode.Research,
        };
        var context = new TallyContext(runOf, raw, settings, seriesOf, simulations, registry, strategy,
            RunParameters(strategy, settings), codeVersion);

        var spans = new List<(DateOnly From, DateOnly To, bool Forward, string Name)>();
        if (periods is null)
            spans.Add((from, to, false, WholePart));
        else
        {
            spans.Add((periods.BackFrom, periods.BackTo, false, BacktestPart));
            spans.Add((periods.ForwardFrom, periods.ForwardTo, true, ForwardPart));
            if (includeFinal && periods.FinalFrom is { } finalFrom && periods.FinalTo is { } finalTo)
                spans.Add((finalFrom, finalTo, true, FinalPart));
        }

        var parts = new List<TestPart>();
        foreach (var (partFrom, partTo, isForward, name) in spans)
        {
            var report = Tally(partFrom, partTo, isForward, name, ref context);
            parts.Add(new TestPart(name, isForward, report, MonteCarloOf(report, ref context)));
        }
        return new StrategyTestResult(strategy, from, to, split, periods, parts, settings);
    }
}
