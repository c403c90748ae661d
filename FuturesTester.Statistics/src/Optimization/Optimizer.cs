using System.Collections.Concurrent;
using FuturesTester.Engine.Replay;

namespace FuturesTester.Statistics.Optimization;

/// <summary>
/// The brute-force grid optimizer: runs a strategy over every combination of its
/// parameter ranges (in parallel), then records each finished run in the
/// registry. The count and the chance threshold reflect the actual grid.
/// Honours <c>--forward</c> by ranking on the search window only and reading
/// each combo's forward half from the shared segment cache.
/// </summary>
public static class Optimizer
{
    public static OptimizationResult Run(
        OptimizationSetup setup,
        CancellationToken cancel = default,
        IProgress<int>? progress = null)
    {
        // Resolve the honesty split ONCE, in the window's calendar: the grid
        // RANKS on [From, BackTo) only and each combo's registry record is
        // segmented there; the forward half gets its own record on the winner
        // and each combo's forward half is read from the shared segment cache.
        var periods = string.IsNullOrWhiteSpace(setup.Forward)
            ? null
            : ForwardSplit.Parse(setup.Forward).Split(setup.From, setup.To);
        var searchTo = periods?.BackTo ?? setup.To;

        var grid = OptimizationGrid.Indexed(setup.Base, setup.Ranges);
        var rows = new OptimizationRow[grid.Count];
        // Per surviving combination: the built definition (by index into the
        // rows) for the registry records after the loop, and — in the engine's
        // R units — the expectancy recorded with it.
        var defs = new StrategyDefinition?[grid.Count];
        var expectancyR = new decimal[grid.Count];
        var done = 0;
        var cancelled = false;
        // Every run shares one segmented cache, so the forward half is read
        // back from it.
        var cache = new SegmentedRunCache();

        try
        {
            Parallel.For(
                0,
                grid.Count,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = setup.Parallelism ?? Environment.ProcessorCount,
                    CancellationToken = cancel
                },
                i =>
                {
                    // Each iteration writes only to its own slot i of rows, defs and expectancyR,
                    // so the parallel loop needs no lock.
                    var (settings, _) = grid[i];
                    var combo = setup.Ranges.ToDictionary(r => r.Key, r => settings[r.Key]);
                    try
                    {
                        var definition = setup.Build(settings);
                        var configured = setup.Settings(settings);
                        // The search run uses only the trade rules and a realized daily loss. The
                        // account layer below replays every trade against the full profile on its
                        // own.
                        var runSettings = configured with
                        {
                            Account = configured.Profile.TradeRulesOnly,
                            DailyLossMode = DailyLossMode.Research
                        };
                        // Ranking uses only [From, searchTo). When no forward split is given,
                        // searchTo is simply To.
                        var result = setup.RunOf(setup.From, searchTo, definition, runSettings, cache);
                        var trades = result.AccountTrades;
                        var summary = StrategyStatistics.Compute(trades, 5);
                        var layer = AccountLayer.Play(result.AllTrades, configured.Profile, LayerCosts.Of(configured));
                        defs[i] = definition;
                        expectancyR[i] = summary.ExpectancyR;
                        rows[i] = new OptimizationRow(
                            i, settings, combo,
                            summary.Trades, summary.NetDollars, summary.ExpectancyDollars,
                            summary.WinRatePercent, summary.ProfitFactor, summary.MaxDrawdownDollars,
                            TStat(trades.Select(t => t.NetDollars).ToArray()),
                            NeighborExpectancy: null,
                            Enough: summary.Trades >= setup.MinTrades,
                            AboveThreshold: false,
                            Error: null,
                            AccountNet: layer.Net,
                            AccountPassed: layer.Passed,
                            AccountBreached: layer.Breached);

                        if (periods is not null)
                        {
                            // The forward half: a second segment of the same
                            // replay, run through the shared cache.
                            if (periods.FinalFrom is not null)
                            {
                                var forward = setup.RunOf(periods.ForwardFrom, periods.ForwardTo, definition, runSettings, cache);
                                var fwd = StrategyStatistics.Compute(forward.AccountTrades, 5);
                                rows[i] = rows[i] with
                                {
                                    ForwardTrades = fwd.Trades,
                                    ForwardNet = fwd.NetDollars,
                                    ForwardExpectancy = fwd.ExpectancyDollars,
                                    ForwardTStat = TStat(forward.AccountTrades.Select(t => t.NetDollars).ToArray()),
                                    ForwardHeld = OptimizationRow.Held(summary.ExpectancyDollars, fwd.Trades, fwd.ExpectancyDollars, setup.MinTrades)
                                };
                            }
                        }
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException)
                    {
                        // An expected failure becomes an error row with zeroed stats. It does not
                        // abort the sweep, and error rows are skipped when recording and when used
                        // as neighbours.
                        rows[i] = new OptimizationRow(
                            i, settings, combo,
                            0, 0m, 0m,
                            0m, null, 0m,
                            0.0,
                            NeighborExpectancy: null,
                            Enough: false,
                            AboveThreshold: false,
                            Error: ex.Message,
                            AccountNet: 0m,
                            AccountPassed: 0,
                            AccountBreached: 0);
                    }
                    // Every combination counts toward progress, failed ones included. Interlocked
                    // keeps the count exact across threads.
                    progress?.Report(Interlocked.Increment(ref done));
                });
        }
        catch (OperationCanceledException)
        {
            // Cancelled iterations leave their rows null. Every later loop tests for null.
            cancelled = true;    // the runs that did finish are recorded below
        }

        // Record every finished run — even when the sweep was cancelled
        // part-way, since a finished run is real evidence. The registry's
        // variant count keeps growing across runs.
        for (var i = 0; i < grid.Count; i++)
        {
            var row = rows[i];
            // Only runs that completed without error go to the registry. A cancelled or failed
            // combination adds nothing to the variant count.
            if (row is null || row.Error is not null)
                continue;
            var definition = defs[i];
            if (definition is null)
                continue;
            setup.Registry.Record(new RunRecord(
                definition.Name,
                StrategyTestRunner.RunParameters(definition, setup.Settings(row.Settings)),
                setup.From,
                searchTo,
                Trades: row.Trades,
                NetDollars: row.NetDollars,
                ExpectancyR: expectancyR[i],
                CodeVersion: setup.CodeVersion,
                Forward: false));
        }
        if (periods is not null && periods.FinalFrom is not null)
        {
            // The first non-error combination, in order of evaluation, also
            // carries the forward-half marker with its own split boundary.
            var winnerIndex = Enumerable.Range(0, grid.Count).FirstOrDefault(i => rows[i] is { Error: null } && defs[i] is not null, -1);
            if (winnerIndex >= 0)
                setup.Registry.Record(new RunRecord(
                    defs[winnerIndex]!.Name,
                    StrategyTestRunner.RunParameters(defs[winnerIndex]!, setup.Settings(rows[winnerIndex]!.Settings)),
                    periods.ForwardFrom,
                    periods.ForwardTo,
                    Trades: 0,
                    NetDollars: 0,
                    ExpectancyR: 0,
                    CodeVersion: setup.CodeVersion,
                    Forward: true));
        }

        // The bar is set by how many combinations of this sweep had enough trades.
        var threshold = ChanceThreshold(Math.Max(1, rows.Count(r => r?.Enough == true)));

        // The ranking also computes a recommendation over the TRIED neighbours —
        // a lookup only.
        var byIndices = new Dictionary<string, int>();
        // The lookup key is the comma-joined index vector, such as "2,0". It must be built exactly
        // as in the neighbour lookup below or no neighbour is ever found.
        for (var i = 0; i < grid.Count; i++)
            if (rows[i] is not null)
                byIndices[string.Join(',', grid[i].Indices)] = i;

        var ranked = new List<OptimizationRow>();
        for (var i = 0; i < grid.Count; i++)
        {
            var row = rows[i];
            if (row is null) continue;          // run interrupted before this combination finished
            var neighbours = new List<decimal>();
            for (var dim = 0; dim < setup.Ranges.Count; dim++)
            {
                // Unordered axes have no meaningful "next" value, so they are not searched for
                // neighbours.
                if (!setup.Ranges[dim].Ordered) continue;
                foreach (var delta in new[] { -1, 1 })
                {
                    // The index vector is cloned so that moving one axis never changes the grid's
                    // own coordinates, which are shared by every row.
                    var coords = (int[])grid[i].Indices.Clone();
                    coords[dim] += delta;
                    // Neighbours exist only one step along a single ordered axis and inside that
                    // axis's value list. For [2,0] on axis 0 the candidates are "1,0" and "3,0".
                    if (coords[dim] < 0 || coords[dim] >= setup.Ranges[dim].Values.Count) continue;
                    // Rows that failed or never finished are not counted as neighbours. A
                    // combination with no usable neighbour gets null, not zero.
                    if (byIndices.TryGetValue(string.Join(',', coords), out var n) && rows[n] is { Error: null } q)
                        neighbours.Add(q.ExpectancyDollars);
                }
            }
            // Clearing the bar needs both enough trades and t at or above the threshold. A high t
            // on too few trades does not count.
            ranked.Add(row with
            {
                NeighborExpectancy = neighbours.Count > 0 ? decimal.Round(neighbours.Average(), 2) : null,
                AboveThreshold = row.Enough && row.TStat >= threshold
            });
        }

        // The name comes from the first built definition. If none was built, for example when
        // every combination failed, the setup's strategy name is used.
        var strategyName = defs.FirstOrDefault(d => d is not null)?.Name ?? setup.Strategy;
        return new OptimizationResult(
            strategyName,
            setup.From,
            searchTo,
            periods,
            grid.Count,
            ranked.Count,
            cancelled,
            threshold,
            setup.MinTrades,
            ranked,
            setup.Registry.VariantCount(strategyName));
    }

    /// <summary>
    /// The smallest t-statistic (mean net over its standard error) this many
    /// runs must clear to be worth believing — the Bonferroni correction across
    /// the variant count, taken through its normal quantile.
    /// </summary>
    public static double ChanceThreshold(int variants)
        => NormalQuantile(1.0 - 0.05 / Math.Max(1, variants));

    /// <summary>t = mean / (sample std / √n). Degenerate samples report a
    /// finite sentinel rather than NaN/∞.</summary>
    private static double TStat(decimal[] nets)
    {
        // One trade has no sample variance, so zero or one trade reports t = 0.
        if (nets.Length < 2)
            return 0.0;
        // The mean and variance are taken in double, so the result is approximate. Degenerate or
        // too-short samples are caught by the guards above and below.
        var mean = (double)nets.Average();
        var variance = nets.Sum(x => ((double)x - mean) * ((double)x - mean)) / (nets.Length - 1);
        // A near-zero spread would divide by zero. The sign of the mean picks ±99 instead of an
        // infinite value.
        if (variance <= 1e-12)
            return mean > 0 ? 99.0 : mean < 0 ? -99.0 : 0.0;
        // Worked example: nets of 10, 20 and 30 give mean 20, sample variance 100 and standard
        // error √(100/3) ≈ 5.774, so t ≈ 3.464.
        return Math.Round(mean / Math.Sqrt(variance / nets.Length), 3);
    }

    /// <summary>Standard-normal quantile (Acklam's rational approximation,
    /// abs. error ≈ 1.2·10⁻⁵).</summary>
    private static double NormalQuantile(double p)
    {
        double[] a = { -39.69683028665376, 220.9460984245205, -275.9285104469687, 138.357751867269, -30.66479806614716, 2.506628277459239 };
        double[] b = { -54.47609879822406, 161.5858368580409, -155.6989798598866, 66.80131188771972, -13.28068155288572 };
        double[] c = { -0.007784894002430293, -0.3223964580411365, -2.400758277161838, -2.549732539343734, 4.374664141464968, 2.938163982698783 };
        double[] d = { 0.007784695709041462, 0.3224671290700398, 2.445134137142996, 3.754408661907416 };

        // Below this probability the lower tail uses the log-based formula. The central formula
        // loses accuracy out there.
        if (p < 0.02425)
        {
            var l = Math.Sqrt(-2.0 * Math.Log(p));
            return (((((c[0] * l + c[1]) * l + c[2]) * l + c[3]) * l + c[4]) * l + c[5])
                 / ((((d[0] * l + d[1]) * l + d[2]) * l + d[3]) * l + 1.0);
        }
        // The central region uses a rational function in r = (p − ½)².
        if (p <= 1.0 - 0.02425)
        {
            var q = p - 0.5;
            var r = q * q;
            return (((((a[0] * r + a[1]) * r + a[2]) * r + a[3]) * r + a[4]) * r + a[5]) * q
                 / (((((b[0] * r + b[1]) * r + b[2]) * r + b[3]) * r + b[4]) * r + 1.0);
        }
        // The upper tail mirrors the lower one through 1 − p, with the sign flipped.
        var m = Math.Sqrt(-2.0 * Math.Log(1.0 - p));
        return -(((((c[0] * m + c[1]) * m + c[2]) * m + c[3]) * m + c[4]) * m + c[5])
             / ((((d[0] * m + d[1]) * m + d[2]) * m + d[3]) * m + 1.0);
    }
}
