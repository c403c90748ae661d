using System.Collections;
using FuturesTester.Data.Calendar;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Statistics;

/// <summary>
/// The null for the edge question: does the rule's entry-signal selection beat *random* minutes as
/// the entry trigger? For each of the strategy's accepted trades, entries are drawn from the minutes
/// of the trade's own day that lie before the day's cutoff and before the point the run stopped. Every
/// draw is resolved forward with the trade's own side, stop distance, targets and quantity, re-anchored
/// to the drawn bar's close, and is scored in R by the strategy's own cost model, so the single residue
/// is the entry minute. On a strategy that ends its day, a draw still open at the cutoff is exited at
/// market there; an around-the-clock strategy's draw walks on into the following days. A draw that
/// meets more than three missing session minutes, or runs past the point the run stopped, is dropped.
///
/// The distribution of means of N random draws is set beside the strategy's mean R over its N trades,
/// with its 5th, 50th and 95th percentiles and the count of simulations that reached the strategy's mean.
/// Drawn uniformly rather than from the empirical distribution of entries: weighting each minute by how
/// often the strategy took it would mostly measure the time-of-day schedule rather than whether the
/// entry prompt carries anything.
/// </summary>
public static class RandomEntryBaseline
{
    public const int DefaultSimulations = 1000;
    public const int DefaultSeed = 20261019;

    /// <param name="sameHalfHour">
    /// The control: when set, each random entry is confined to the half-hour the strategy's own
    /// trade entered in, so what remains comparable is which setup prompted the entry rather than
    /// where in the day a trade is. When clear, every fifth minute of the day is in the pool.
    /// Both are reported: the wide one is the null the edge claim is made against, the narrow one
    /// answers where the lift itself comes from, the time of day or the setup.
    /// </param>
    public static RandomBaselineResult Run(SegmentedRunResult run, ContinuousSeries series, RunSettings settings,
        int simulations = DefaultSimulations, int seed = DefaultSeed, bool sameHalfHour = true)
    {
        if (simulations < 1) throw new ArgumentOutOfRangeException(nameof(simulations));

        var trades = run.AccountTrades;
        var days = series.Days.Where(d => d.Available).ToDictionary(d => d.Date);
        // Stop points are keyed by the processed-through date of each finished segment, so a
        // non-ending strategy looks up its day's limit here.
        var limits = run.Segments.Where(s => s.Run.Halt == RunHalt.None && s.Run.LastProcessedBarMs.HasValue)
            .ToDictionary(s => s.Run.ProcessedThroughDate!.Value, s => s.Run.LastProcessedBarMs!.Value);

        var ordered = series.Days.ToList();
        // This maps each date to its position in the full day list, so the walk can start from the
        // trade's day.
        var indexByDate = ordered.Select((d, i) => (d.Date, i)).ToDictionary(x => x.Date, x => x.i);
        var candidates = new List<(TradeRecord Trade, decimal[] Rs)>();
        var skipped = 0;
        foreach (var trade in trades)
        {
            if (!days.TryGetValue(trade.TradingDate, out var day)) { skipped++; continue; }

            decimal[] outcomes;
            if (settings.Profile.AroundTheClock)
            {
                var ahead = Following(ordered, indexByDate[day.Date]);
                // The draw may walk only up to the earliest point that any non-blown segment
                // processed at or beyond this trade's entry. If no segment qualifies, there is no
                // limit.
                var halt = run.Segments.Where(s => s.Run.Halt != RunHalt.MaxLossLimit && s.Run.LastProcessedBarMs.HasValue && s.Run.LastProcessedBarMs >= trade.EntryTimeMs)
                    .Select(s => s.Run.LastProcessedBarMs!.Value).DefaultIfEmpty(long.MaxValue).Min();
                var halfHour = HalfHour(trade.EntryTimeMs);
                // Only bars with a successor are drawn, because a market entry placed on bar i
                // fills at bar i+1's open. The filters therefore test bar i+1's open time. In the
                // wide pool, a bar whose New York minute ends in 4 fills on a minute divisible by
                // five, such as 09:34 filling at 09:35.
                outcomes = Enumerable.Range(0, day.Bars.Count - 1).Where(i => day.Bars[i + 1].OpenTimeMs <= halt &&
                        (sameHalfHour
                            ? HalfHour(day.Bars[i + 1].OpenTimeMs) == halfHour
                            : TradingCalendar.ToNewYork(day.Bars[i].OpenTimeMs).Minute % 5 == 4))
                    .Select(i => SimulateAcross(trade, ahead, i, halt, settings)).Where(r => r.HasValue).Select(r => r!.Value).ToArray();
            }
            else
            {
                var cutoff = RiskControlledReplay.DayCutoffMs(day.Session, settings.Profile);
                var limit = limits.TryGetValue(day.Date, out var end) ? end : long.MaxValue;
                var halfHour = HalfHour(trade.EntryTimeMs);
                // The fill minute must lie strictly before the cutoff and no later than the point
                // this day's run stopped. A day without a finished segment has no such limit.
                outcomes = Enumerable.Range(0, day.Bars.Count - 1).Where(i => day.Bars[i + 1].OpenTimeMs < cutoff && day.Bars[i + 1].OpenTimeMs <= limit &&
                        (sameHalfHour ? HalfHour(day.Bars[i + 1].OpenTimeMs) == halfHour : TradingCalendar.ToNewYork(day.Bars[i].OpenTimeMs).Minute % 5 == 4))
                    .Select(i => Simulate(trade, day.Session, day.Bars, i, cutoff, limit, settings)).Where(r => r.HasValue).Select(r => r!.Value).ToArray();
            }
            // A trade whose every draw was refused or dropped contributes nothing and counts as
            // skipped.
            if (outcomes.Length == 0) { skipped++; continue; }
            candidates.Add((trade, outcomes));
        }
        if (candidates.Count == 0)
            return new RandomBaselineResult(simulations, 0, skipped, 0m, 0m, 0m, 0m, 0m, 0);

        // The strategy mean covers only trades that kept at least one draw. The random means use
        // the same set, so skipped trades leave both sides. This assumes every accepted trade has
        // an R multiple.
        var strategyMean = candidates.Average(p => p.Trade.RMultiple!.Value);
        // A fixed seed makes the distribution repeat exactly from run to run for the same inputs.
        var random = new Random(seed);
        var means = new decimal[simulations];
        for (var s = 0; s < simulations; s++)
        {
            var total = 0m;
            foreach (var (trade, outcomes) in candidates)
                total += outcomes[random.Next(outcomes.Length)];
            means[s] = total / candidates.Count;
        }
        // This counts simulations whose mean reached the strategy's mean, ties included. Sorting
        // afterwards does not change the count, and the percentiles below require the sorted
        // order.
        var atLeast = means.Count(m => m >= strategyMean);
        Array.Sort(means);
        return new RandomBaselineResult(simulations, candidates.Count, skipped, strategyMean,
            means.Average(),
            StrategyStatistics.Percentile(means, 0.05), StrategyStatistics.Percentile(means, 0.50), StrategyStatistics.Percentile(means, 0.95),
            atLeast);
    }

    /// <summary>The margin balance raised out of reach, so that no draw is refused for want of margin.</summary>
    private static RunSettings Unbounded(RunSettings settings)
        => settings.Margin is null ? settings : settings with { Margin = settings.Margin with { Balance = 1_000_000_000_000m } };

    /// <summary>
    /// Replays the trade's own side, stop distance, targets and quantity with only the entry minute drawn,
    /// until the position is flat; a position still open at the cutoff is exited at market. The plan is
    /// re-anchored to the draw's close, which is the premise of the move a live strategy would see at that minute.
    /// </summary>
    internal static decimal? Simulate(TradeRecord template, TradingSession session, IReadOnlyList<Data.Storage.Bar> bars,
        int signal, long cutoff, long limitMs, RunSettings settings)
    {
        var side = (int)template.Side;
        // This is the stop distance in ticks, positive when the stop sits on the losing side. For
        // a long with a planned entry of 1000 and a stop of 980, it is 20. The re-anchored stop is
        // then the close minus 20.
        var risk = (template.PlannedEntryPriceTicks - template.InitialStopPriceTicks) * side;
        var engine = Unbounded(settings).NewEngine();
        var drawn = bars[signal];
        // The drawn bar is processed before the entry is submitted, so the market order fills at
        // the next bar's open, the same way the strategy's own fills happen.
        engine.ProcessBar(drawn);
        var reference = drawn.Close;
        var stop = checked(reference - side * risk);
        // Each target keeps its tick offset from the planned entry. A target at 1040 on a plan of
        // 1000 becomes the close plus 40. The checked arithmetic throws on overflow rather than
        // wrapping.
        var targets = template.Targets.Select(t => new ProfitTarget(checked(reference + (t.PriceTicks - template.PlannedEntryPriceTicks)), t.Quantity)).ToArray();
        if (!engine.SubmitEntry(new EntryRequest(template.Side, EntryKind.Market, template.Quantity, null, stop, targets, false)))
            return null;
        for (var i = signal + 1; i < bars.Count; i++)
        {
            var bar = bars[i];
            // A gap of more than three session minutes between consecutive bars, or a bar past the
            // run's stop point, drops the draw.
            if (bar.OpenTimeMs > limitMs || MissingMinutes(session, bars[i - 1].OpenTimeMs, bar.OpenTimeMs) > 3)
                return null;
            // Here a bar past the cutoff arrives while a position is still open, so no bar at the
            // cutoff was seen to exit on. The draw is dropped rather than exited at a later price.
            if (bar.OpenTimeMs > cutoff && engine.Position is not null)
                return null;
            // On the first bar at or after the cutoff, any unfilled entry is cancelled and an open
            // position is exited at market on this bar.
            if (bar.OpenTimeMs >= cutoff)
            {
                engine.CancelEntry();
                if (engine.Position is not null) engine.ExitMarket();
            }
            engine.ProcessBar(bar);
            if (engine.Position is null && !engine.HasPendingEntry)
                return engine.RealizedDollars / CostModel.From(engine).RiskDollars(template.Side, reference, stop, template.Quantity, bars[signal + 1].OpenTimeMs, EntryKind.Market);
        }
        return null;
    }

    /// <summary>
    /// The days a draw may walk, in order from the draw's: the draw's own day, then each following day
    /// while it is available, belongs to the same segment and falls on the next calendar day.
    /// </summary>
    private static List<ContractDay> Following(List<ContractDay> days, int first)
    {
        var stream = new List<ContractDay> { days[first] };
        for (var i = first + 1; i < days.Count; i++)
        {
            var d = days[i];
            if (!d.Available || d.Segment != days[first].Segment) break;
            if (d.Date != stream[^1].Date.AddDays(1)) break;     // weekend and holiday days are absent rather than present
            stream.Add(d);
        }
        return stream;
    }

    /// <summary>
    /// The draw walked forward across days: the draw's own day from the bar after the draw, then each
    /// next day in order from its first bar, with the minutes missing inside a day or across its seam
    /// counted against the same gap tolerance. A draw that runs past the run's halt or meets a wider gap
    /// is dropped. The plan is re-anchored to the draw's close, which is the premise of the move a live
    /// strategy would see at that minute.
    /// </summary>
    internal static decimal? SimulateAcross(TradeRecord template, IReadOnlyList<ContractDay> days,
        int signal, long limitMs, RunSettings settings)
    {
        var side = (int)template.Side;
        var risk = (template.PlannedEntryPriceTicks - template.InitialStopPriceTicks) * side;
        var engine = Unbounded(settings).NewEngine();
        var drawn = days[0].Bars[signal];
        engine.ProcessBar(drawn);
        var reference = drawn.Close;
        var stop = checked(reference - side * risk);
        var targets = template.Targets.Select(t => new ProfitTarget(checked(reference + (t.PriceTicks - template.PlannedEntryPriceTicks)), t.Quantity)).ToArray();
        if (!engine.SubmitEntry(new EntryRequest(template.Side, EntryKind.Market, template.Quantity, null, stop, targets, false)))
            return null;
        var previous = (Bar: drawn, days[0].Session);
        for (var d = 0; d < days.Count; d++)
        {
            var bars = days[d].Bars;
            for (var i = d == 0 ? signal + 1 : 0; i < bars.Count; i++)
            {
                var bar = bars[i];
                // Across a seam where the session changes, the gap is counted under both sessions,
                // so a minute open in both counts twice toward the tolerance of three.
                var missing = MissingMinutes(days[d].Session, previous.Bar.OpenTimeMs, bar.OpenTimeMs)
                              + (previous.Session == days[d].Session ? 0 : MissingMinutes(previous.Session, previous.Bar.OpenTimeMs, bar.OpenTimeMs));
                if (bar.OpenTimeMs > limitMs || missing > 3)
                    return null;
                engine.ProcessBar(bar);
                previous = (bar, days[d].Session);
                if (engine.Position is null && !engine.HasPendingEntry)
                    return engine.RealizedDollars / CostModel.From(engine).RiskDollars(template.Side, reference, stop, template.Quantity, days[0].Bars[signal + 1].OpenTimeMs, EntryKind.Market);
            }
        }
        return null;
    }

    private static int MissingMinutes(TradingSession session, long previous, long current)
    {
        const long Minute = 60_000;
        var missing = 0;
        for (var t = previous + Minute; t < current; t += Minute)
            if (SessionCalendar.Contains(session, t)) missing++;
        return missing;
    }

    private static long HalfHour(long utcMs)
    {
        var et = TradingCalendar.ToNewYork(utcMs);
        // The ticks of the New York half-hour start serve as a key that is distinct for every half
        // hour of every date.
        return new DateTime(et.Year, et.Month, et.Day, et.Hour, et.Minute < 30 ? 0 : 30, 0).Ticks;
    }
}

/// <summary>
/// Every entry a replay refused, counted by the reason it was refused for and by the year its setup
/// formed in.
/// </summary>
public static class RefusedTrades
{
    public const string NoMargin = "не хватило маржи на счёте";
    public const string LeverageAboveTier = "плечо больше разрешённого биржей для такой суммы";
    public const string BelowMinNotional = "сумма меньше наименьшей заявки биржи";
    public const string AboveMaxQty = "количество больше наибольшего для заявки биржи";
    public const string BelowMinQty = "количество меньше наименьшего биржи";
    public const string OffQtyStep = "количество не кратно шагу биржи";

    /// <summary>Folds a refusal text into one of the reasons above; a text that matches none is returned as it stands.</summary>
    public static string Reason(string why) => why switch
    {
        var w when w.StartsWith("не хватает маржи", StringComparison.Ordinal) => NoMargin,
        var w when w.StartsWith("плечо ", StringComparison.Ordinal) => LeverageAboveTier,
        var w when w.StartsWith("сумма ", StringComparison.Ordinal) => BelowMinNotional,
        var w when w.StartsWith("количество ", StringComparison.Ordinal) && w.Contains("больше наибольшего", StringComparison.Ordinal)
            => AboveMaxQty,
        var w when w.StartsWith("количество ", StringComparison.Ordinal) && w.Contains("меньше наименьшего", StringComparison.Ordinal)
            => BelowMinQty,
        var w when w.StartsWith("количество ", StringComparison.Ordinal) && w.Contains("не кратно", StringComparison.Ordinal)
            => OffQtyStep,
        var w => w,
    };

    public static IReadOnlyList<(string Reason, int Count)> ByReason(IEnumerable<RefusedEntry> refused)
    {
        return refused.GroupBy(r => Reason(r.Why))
            .Select(g => (Reason: g.Key, Count: g.Count()))
            .OrderByDescending(g => g.Count).ThenBy(g => g.Reason, StringComparer.Ordinal)
            .ToList().AsReadOnly();
    }

    public static IReadOnlyList<(int Year, int Count)> ByYear(IEnumerable<RefusedEntry> refused)
    {
        // Years come from the setup minute, not the refusal minute. A refusal stamped at 23:59 UTC
        // on 31 December is therefore counted in the following year.
        return refused.GroupBy(r => SignalUtc(r).Year).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())).ToList().AsReadOnly();
    }

    /// <summary>The refusal's minute moved one bar on: a signal sits on the bar that completes the setup and is filled at the next bar's open.</summary>
    public static DateTime SignalUtc(RefusedEntry r) => DateTimeOffset.FromUnixTimeMilliseconds(r.AtMs + 60_000).UtcDateTime;
}
