using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Statistics.Optimization;

/// <summary>Скользящее окно: в каждом подбор по обучению → проверка вне выборки.</summary>
public static class WalkForward
{
    /// <summary>
    /// Each window optimises on [start, start+TrainMonths-1 day] and tests on the following
    /// TestMonths, then start moves by StepMonths. Example: train 6, test 1, step 1 from Jan 1
    /// gives train Jan 1–Jun 30, test Jul 1–Jul 31, next window from Feb 1.
    /// </summary>
    public static WalkForwardResult Run(
        WalkForwardSetup setup,
        CancellationToken cancel = default, IProgress<int>? progress = null)
    {
        var opts = setup.Options;
        // Zero months would make trainTo precede start or keep start fixed, so the loop would
        // never advance.
        if (opts.TrainMonths < 1 || opts.TestMonths < 1 || opts.StepMonths < 1)
            throw new ArgumentException("Скользящее окно: месяцы окна, проверки и шага — от 1");

        var windows = new List<WalkForwardWindow>();
        var nets = new List<decimal>();
        var done = 0;
        var start = setup.From;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            // AddMonths clamps to month end, so a Jan 31 start yields trainTo Feb 27 or 28 before
            // the day shift.
            var trainTo = start.AddMonths(opts.TrainMonths).AddDays(-1);
            var testFrom = trainTo.AddDays(1);
            // The loop ends only once the test period would start past To; the last test period
            // may be shorter than TestMonths.
            if (testFrom > setup.To) break;
            var testTo = Min(testFrom.AddMonths(opts.TestMonths).AddDays(-1), setup.To);
            // По «устойчивости»: итог строки, усреднённый с ближайшим соседом, — чтобы «острый пик»
            // проигрывал пологому полю.
            var best = new[] { setup.Ranges }.Concat(setup.MoreRanges ?? Array.Empty<IReadOnlyList<ParameterRange>>())
                .SelectMany((ranges, g) => Optimizer.Run(
                        new OptimizationSetup(setup.Strategy, setup.Bars, setup.Base, ranges,
                            setup.Build, setup.Settings, start, trainTo, Forward: "",
                            Registry: setup.Registry, CodeVersion: setup.CodeVersion,
                            MinTrades: opts.MinTrades, Parallelism: setup.Parallelism),
                        cancel).Rows.Where(
                            r => r.Error is null && r.Enough && r.ExpectancyDollars > 0)
                        .Select(r => (Row: r, G: g, Score: r.NeighborExpectancy is { } nb
                            ? (r.ExpectancyDollars + nb) / 2 : r.ExpectancyDollars)))
                .Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.G)
                .ThenBy(x => x.Row.Index).FirstOrDefault().Row;
            // No row with positive score: the window is kept with zero figures so window counts
            // and positive rate still include it.
            if (best is null)
                windows.Add(new WalkForwardWindow(start, trainTo, testFrom, testTo, null, 0, 0, 0, 0, 0));
            else
            {
                // Settings come from the winning row's parameters, rebuilt through the same
                // callbacks used during optimisation.
                var runSettings = setup.Settings(best.Settings);
                // Проверка идёт только по правилам торговли, без дневного лимита убытка.
                var frozen = runSettings with
                {
                    Account = runSettings.Profile.TradeRulesOnly,
                    DailyLossMode = DailyLossMode.Research,
                };
                var test = SegmentedRunner.Run(setup.Bars, testFrom, testTo,
                    setup.Build(best.Settings).Factory, frozen);
                // Per-trade nets are pooled across all windows, so totals, expectancy and t-stat
                // weight windows by trade count, not equally.
                var stats = StrategyStatistics.Compute(test.AccountTrades, 5);
                nets.AddRange(test.AccountTrades.Select(t => t.NetDollars));
                windows.Add(new WalkForwardWindow(start, trainTo, testFrom, testTo,
                    best.Settings, best.Trades, best.ExpectancyDollars,
                    stats.Trades, stats.NetDollars, stats.ExpectancyDollars));
            }
            progress?.Report(++done);
            start = start.AddMonths(opts.StepMonths);
        }

        var tradesTotal = nets.Count;
        var netTotal = nets.Sum();
        var expectancy = tradesTotal > 0 ? netTotal / tradesTotal : 0m;
        var chosen = windows.Where(w => w.Chosen is not null).ToArray();
        // Windows without a chosen row count as non-positive here.
        var positiveRate = windows.Count == 0 ? 0 : windows.Count(w => w.TestNet > 0) / (double)windows.Count;
        var avgTrainExp = chosen.Length == 0 ? 0 : (double)chosen.Average(w => w.TrainExpectancy);
        // Retention compares pooled out-of-sample expectancy to the mean train expectancy of
        // chosen windows; 0 when train average is not positive.
        var retention = avgTrainExp > 0 ? (double)expectancy / avgTrainExp : 0;
        return new WalkForwardResult(windows, tradesTotal, netTotal,
            Math.Round(expectancy, 2), TStat(nets), positiveRate, Math.Round(retention, 3));
    }

    private static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;

    /// <summary>t‑статистика среднего чистого по сделкам (выборка вне выборки).</summary>
    private static double TStat(IReadOnlyList<decimal> nets)
    {
        // Fewer than two trades gives no sample deviation, so the statistic is reported as 0.
        if (nets.Count < 2) return 0;
        var mean = (double)nets.Average();
        var sd = Math.Sqrt(nets.Sum(x => Math.Pow((double)x - mean, 2)) / (nets.Count - 1));
        // Zero spread (all nets equal) would divide by zero; a capped ±99 by sign stands in for
        // it.
        return sd == 0 ? (mean > 0 ? 99 : mean < 0 ? -99 : 0) : mean / (sd / Math.Sqrt(nets.Count));
    }
}
