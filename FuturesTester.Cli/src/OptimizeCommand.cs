/*
 * Runs a parameter sweep for one strategy from command-line options, writes a markdown report and
 * prints a one-line summary. Run builds base settings from the --set pairs and parses each --vary
 * pair into a range. It then loads bars per contract and hands everything to Optimizer.Run, along
 * with callbacks that build the strategy and its run settings for each combination. Progress comes
 * back through SyncProgress, which calls the callback directly, so the lastShown counter is
 * updated inline. Report renders only rows that have enough trades.
 */
namespace FuturesTester.Cli;

using System.Diagnostics;
using System.Globalization;
using System.Text;

using FuturesTester.Data.Instruments;
using FuturesTester.Data.Import;
using FuturesTester.Engine.Contracts;
using FuturesTester.Statistics;
using FuturesTester.Statistics.Optimization;
using FuturesTester.Web;

/// <summary>Режим optimize. Перебор сочетаний на периоде поиска, отчёт — таблица сочетаний с долями выигрыша, профит-фактором, просадкой и t-статистикой.</summary>
internal static class OptimizeCommand
{
    /// <summary>
    /// Report numbers are formatted with Russian conventions: a decimal comma and a space as the
    /// thousands separator.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static int Run(Options opts, Stopwatch sw)
    {
        var strategy = opts.Strategy ?? "NewsFade";
        var module = CliStrategies.Get(opts.DataRoot, strategy);
        // Each --set value is split at the first '=' only, so "a=b=c" gives key "a" and value
        // "b=c", and a bare "a" gets an empty value. A repeated key makes ToDictionary throw.
        var baseSettings = (opts.Sets ?? []).Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : "");
        // This runs before the ranges are parsed, so a NewsFade default for groups is already in
        // baseSettings when OptimizationGrid.Parse receives it.
        if (strategy == "NewsFade" && !baseSettings.ContainsKey("groups"))
        {
            baseSettings["groups"] = new FuturesTester.Statistics.Strategies.NewsFadeOptions().Groups;
        }

        var ranges = (opts.Varies ?? []).Select(x => x.Split('=', 2)).Select(x => OptimizationGrid.Parse(x[0], x[1], baseSettings)).ToArray();
        // Exit code 2 means nothing was varied, and no bars are loaded in that case.
        if (ranges.Length == 0)
        {
            Console.Error.WriteLine("Give at least one --vary key=from:to:step");
            return 2;
        }

        var barsByContract = ContractBarSource.Load(new DataStore(opts.DataRoot), opts.Root);
        var registry = new RunRegistry(RunRegistry.DefaultPath(opts.DataRoot));
        // The expected number of combinations is the product of the value counts, so ranges with 3
        // and 4 values give 12.
        var total = ranges.Aggregate(1, (n, r) => n * r.Values.Count);
        var lastShown = 0;
        var result = Optimizer.Run(new OptimizationSetup(
            strategy, barsByContract, baseSettings, ranges,
            settings => module.Build(settings, opts.Root, null),
            settings =>
            {
                var slippage = module.SlippageTicks(settings);
                // The slippage from the strategy module is passed as both slippage arguments.
                return new(opts.Root, Instrument.ByRoot(opts.Root), 0.50m, slippage, slippage,
                    opts.StrictDll ? Engine.Replay.DailyLossMode.Strict : Engine.Replay.DailyLossMode.Research);
            },
            opts.From, opts.To, opts.Forward ?? "1/3", registry, "cli", opts.MinTrades, TestService.Cores(opts.Cores, Environment.ProcessorCount, TestService.PerformanceCores())),
            default,
            new SyncProgress(done =>
            {
                // A line prints only when the integer tenth of the work advances. With total 12,
                // done=2 gives 20/12=1, which is above 0, so it prints; done=3 gives 30/12=2 and
                // prints again.
                if ((done * 10) / total > lastShown)
                {
                    lastShown = (done * 10) / total;
                    Console.WriteLine($"  {done}/{total} in {sw.Elapsed.TotalSeconds:F0} s");
                }
            }));

        Directory.CreateDirectory(opts.ReportsRoot);
        var path = Path.Combine(opts.ReportsRoot, $"optimize-{opts.Root}-{strategy}.md");
        File.WriteAllText(path, Report(opts, result, ranges));
        // The best row is the one with the highest expectancy among rows with enough trades. It is
        // null when no row qualifies, and the summary then shows an empty figure.
        var best = result.Rows.Where(r => r.Enough).OrderByDescending(r => r.ExpectancyDollars).FirstOrDefault();
        Console.WriteLine($"{result.Evaluated} combinations in {sw.Elapsed.TotalSeconds:F0} s; above the bar of chance (t ≥ {result.Threshold:F2}): {result.Rows.Count(r => r.AboveThreshold)}; best {best?.ExpectancyDollars:0.00} $/trade; report {path}");
        return 0;
    }

    private static string Report(Options opts, OptimizationResult r, IReadOnlyList<ParameterRange> ranges)
    {
        // Negative amounts get a minus sign before the dollar sign and are shown as whole dollars,
        // so -1234.4 becomes "−$1 234".
        string Usd(decimal v) => (v < 0 ? "−$" : "$") + Math.Abs(v).ToString("N0", Ru);

        var text = new StringBuilder();
        text.AppendLine($"# Оптимизация {r.Strategy} на {opts.Root} (D-066)").AppendLine();
        text.AppendLine($"Поиск на бэктесте {r.From:dd.MM.yyyy} – {r.SearchTo:dd.MM.yyyy}"
            + (r.Periods is { } p ? $"; форвард {p.ForwardFrom:dd.MM.yyyy} – {p.ForwardTo:dd.MM.yyyy} **не запускался** (выбранные сочетания проверяются обычным тестом, просмотр считается)." : "; без форварда — весь период.")).AppendLine();
        // Each range lists at most 12 of its values, with an ellipsis appended when there are
        // more.
        text.AppendLine($"Перебирались: {string.Join("; ", ranges.Select(x => $"{x.Key} = {string.Join(", ", x.Values.Take(12))}{(x.Values.Count > 12 ? " …" : "")}"))}. "
            + $"Сочетаний {r.Evaluated} из {r.Combinations}; всего вариантов этой стратегии в реестре — {r.VariantsTried}.").AppendLine();
        text.AppendLine($"Порог случайности: t ≥ {r.Threshold.ToString("0.00", Ru)} (5 % на все {r.Rows.Count(x => x.Enough)} сочетаний с не меньше {r.MinTrades} сделками). "
            + $"Выше порога: **{r.Rows.Count(x => x.AboveThreshold)}**. «Соседи» — средний результат на сделку у сочетаний на шаг в сторону: одиночный пик среди слабых соседей — случайность.").AppendLine();

        text.AppendLine("| # | Сочетание | Сделок | Итог | $/сделка | Соседи $/сделка | В плюс | PF | Просадка | t |");
        text.AppendLine("|---|---|---|---|---|---|---|---|---|---|");
        // The table holds at most 25 qualifying rows, sorted by expectancy; Index+1 turns the
        // zero-based index into the displayed row number.
        foreach (var row in r.Rows.Where(x => x.Enough).OrderByDescending(x => x.ExpectancyDollars).Take(25))
        {
            // A missing neighbour expectancy or profit factor prints as a dash, and rows above the
            // threshold get a check mark after t.
            text.AppendLine($"| {row.Index + 1} | {string.Join(", ", row.Varied.Select(v => v.Key + "=" + v.Value))} | {row.Trades} | {Usd(row.NetDollars)} | {row.ExpectancyDollars.ToString("0.00", Ru)} | {row.NeighborExpectancy?.ToString("0.00", Ru) ?? "—"} | {row.WinRatePercent.ToString("0", Ru)} % | {row.ProfitFactor?.ToString("0.00", Ru) ?? "—"} | {Usd(row.MaxDrawdownDollars)} | {row.TStat.ToString("0.00", Ru)}{(row.AboveThreshold ? " ✓" : "")} |");
        }

        return text.ToString();
    }

    /// <summary>
    /// Forwards each value to the delegate on the calling thread at once, without posting through a
    /// synchronization context.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
