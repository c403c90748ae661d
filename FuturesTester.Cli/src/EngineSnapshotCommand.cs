/*
 * Builds a text dump of engine results for one root and date range and writes it to
 * engine-<root>.txt. First it walks the continuous series day by day, printing contract, segment,
 * adjustment, hashes of raw and aggregated bars, and the levels accumulated so far. Then each
 * standard strategy module runs through SegmentedRunner twice. One pass uses Strict daily-loss
 * mode; the other keeps only the account's trade rules and lists segments, fills, trades and days.
 * Bars and trade paths shrink to count-plus-hash strings, and the file is saved with LF line
 * endings.
 */
using System.Globalization;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Bars;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;
using FuturesTester.Statistics;
using FuturesTester.Statistics.News;

namespace FuturesTester.Cli;

internal static class EngineSnapshotCommand
{
    public static int Run(Options opts, Instrument instrument)
    {
        // Invariant culture keeps decimals and dates formatted alike on every machine, and it
        // stays set for the rest of the thread.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var data = ContractBarSource.Load(new DataStore(opts.DataRoot), opts.Root);
        var calendar = SessionCalendar.ForRoot(opts.Root);
        // The series starts at the warmup date, so levels build history before From, and those
        // warmup days are also printed.
        var series = new ContinuousSeries(opts.Root, SegmentedRunner.WarmupStart(opts.From), opts.To, data, calendar);
        var text = new System.Text.StringBuilder();
        text.AppendLine($"# engine {opts.Root} {opts.From:yyyy-MM-dd}..{opts.To:yyyy-MM-dd}");
        // One LevelsService carries history from day to day until a gap resets it.
        var levels = new LevelsService(calendar);
        foreach (var day in series.Days)
        {
            // A missing day discards all level history so none spans the gap, and its line holds
            // only the date and '-'.
            if (!day.Available)
            {
                levels = new LevelsService(calendar);
                text.AppendLine($"{day.Date:yyyy-MM-dd} -");
                continue;
            }
            // Bar count appears twice: once alone and once as the count prefix of the hash.
            text.Append($"{day.Date:yyyy-MM-dd} {day.Contract} {day.Segment} {day.AccumulatedAdjustmentTicks} {day.Bars.Count} {Hash(day.Bars)}");
            // Bars are aggregated at 5, 15 and 60 minutes, up to the session close.
            foreach (var minutes in new[] { 5, 15, 60 })
                text.Append($" m{minutes}:{Hash(BarAggregator.Build(day.Bars, day.Session, minutes, day.Session.CloseMs))}");
            // Levels see the whole day before the snapshot, so the printed levels include that
            // day's bars.
            foreach (var bar in day.Bars)
                levels.AddClosedBar(bar, day.Session, day.Segment, day.AccumulatedAdjustmentTicks);
            var snapshot = levels.Snapshot(new LevelOptions(3, 3, 50, 30, null));
            text.Append($" L:{snapshot.CompletedDailyCandles},{snapshot.IsReadyForTrading},{snapshot.DailyHistory},{snapshot.WeeklyHistory},{snapshot.MonthlyHistory}");
            // Each level is squeezed into one token: the first letter of its period and kind, then
            // price ticks, candle date, and break status as an integer. Body-breakthrough and
            // wick-touch counts follow with no separator, then distance percent, then "x" if
            // excluded and "p" if provisional.
            foreach (var item in snapshot.Levels)
                text.Append($" {item.Period.ToString()[0]}{item.Kind.ToString()[0]}{item.PriceTicks}/{item.CandleDate:yyMMdd}/{(int)item.BreakStatus}{item.BodyBreakthroughs}{item.WickTouches}/{item.DistancePercent}/{(item.ExcludeFromTrading ? "x" : "")}{(item.IsProvisional ? "p" : "")}");
            text.AppendLine();
        }
        // Lazy loading means the news file is only read if some module actually asks for it.
        var news = new Lazy<IReadOnlyList<NewsEvent>>(() => NewsCalendar.Load(NewsCalendar.DefaultPath(opts.DataRoot)));
        foreach (var module in new StrategyModules(StrategyModules.Standard(() => news.Value)).All)
        {
            // A module that reports a reason through NotReady gets just a header line and is not
            // run.
            var unavailable = module.NotReady?.Invoke();
            if (unavailable != null) { text.AppendLine($"## {module.Name}: {unavailable}"); continue; }
            var definition = module.Build(module.Defaults, opts.Root, null);
            var settings = new RunSettings(opts.Root, instrument, 0.50m, module.SlippageTicks(module.Defaults), module.SlippageTicks(module.Defaults),
                DailyLossMode.Research, null);
            // The second pass swaps the account for the profile's TradeRulesOnly variant.
            var rulesOnly = settings with { Account = settings.Profile.TradeRulesOnly };
            // The Strict pass prints only segment summaries and fills, without trades or days.
            var segmentedStrict = SegmentedRunner.Run(data, opts.From, opts.To, definition.Factory, settings with { DailyLossMode = DailyLossMode.Strict });
            text.AppendLine($"## {module.Name} strict: segments {segmentedStrict.Segments.Count}, trades {segmentedStrict.AllTrades.Count}");
            foreach (var segment in segmentedStrict.Segments)
            {
                text.AppendLine($"segment {segment.Index} {segment.FirstDate:yyyy-MM-dd} {segment.End} {segment.Run.Halt} {segment.Run.AtDate:yyyy-MM-dd} {segment.Run.AtBarMs} {segment.Run.RealizedDollars} {segment.Run.DailyLocks.Count}");
                foreach (var fill in segment.Run.Fills) text.AppendLine($"fill {fill}");
            }
            var segmented = SegmentedRunner.Run(data, opts.From, opts.To, definition.Factory, rulesOnly);
            text.AppendLine($"## {module.Name}: segments {segmented.Segments.Count}, trades {segmented.AllTrades.Count}, skipped {string.Join(',', segmented.SkippedDates.Select(x => x.ToString("yyyy-MM-dd")))}");
            foreach (var segment in segmented.Segments)
            {
                text.AppendLine($"segment {segment.Index} {segment.FirstDate:yyyy-MM-dd} {segment.End} {segment.Run.Halt} {segment.Run.AtDate:yyyy-MM-dd} {segment.Run.AtBarMs} {segment.Run.RealizedDollars} {segment.Run.MissingTradeMinutes} {segment.Run.AmbiguousMissingTradeMinutes} {segment.Run.HaltDetails}");
                foreach (var fill in segment.Run.Fills) text.AppendLine($"fill {fill}");
                // Targets are emptied and Path is nulled so the record's ToString stays short;
                // targets are then joined with ';' and the path is hashed.
                foreach (var trade in segment.Trades) text.AppendLine($"trade {trade with { Targets = Array.Empty<ProfitTarget>(), Path = null }} targets={string.Join(';', trade.Targets)} path={Hash(trade.Path ?? Array.Empty<PositionMinute>())}");
                foreach (var day in segment.Run.Days) text.AppendLine($"day {day}");
            }
            // The random-entry baseline runs only for the diagnostic module with account trades,
            // on a series without warmup days.
            if (module.Name == StrategyCatalog.Diagnostic.Name && segmented.AccountTrades.Count > 0)
                text.AppendLine($"random {RandomEntryBaseline.Run(segmented, new ContinuousSeries(opts.Root, opts.From, opts.To, data, calendar), rulesOnly, 50, 20261019, true)}");
        }
        Directory.CreateDirectory(opts.ReportsRoot);
        var path = Path.Combine(opts.ReportsRoot, "engine-" + opts.Root + ".txt");
        // CRLF becomes LF, so the file is identical whatever the platform's newline.
        File.WriteAllText(path, text.ToString().Replace("\r\n", "\n"));
        Console.WriteLine($"{opts.Root}: {series.Days.Count} days -> {path}");
        return 0;
    }
    /// <summary>
    /// FNV-1a style hash: each of six bar fields is XORed in as a whole 64-bit value and multiplied
    /// by the prime with wraparound; empty input gives count 0 and the unchanged start value.
    /// </summary>
    private static string Hash(IEnumerable<Bar> bars)
    {
        ulong hash = 14695981039346656037UL;
        int count = 0;
        foreach (var bar in bars)
        {
            count++;
            foreach (long value in new[] { bar.OpenTimeMs, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume })
                hash = (hash ^ unchecked((ulong)value)) * 1099511628211UL;
        }
        return $"{count}.{hash:x16}";
    }
    /// <summary>
    /// Hashes each item's ToString character by character, so any change to how PositionMinute
    /// prints changes the result.
    /// </summary>
    private static string Hash(IEnumerable<PositionMinute> path)
    {
        ulong hash = 14695981039346656037UL;
        int count = 0;
        foreach (var item in path)
        {
            count++;
            foreach (var ch in item.ToString())
                hash = (hash ^ ch) * 1099511628211UL;
        }
        return $"{count}.{hash:x16}";
    }
}
