/*
 * Builds and caches per-day regime data for one tape, which both Analyze and States read through
 * Kept. Compute scans placements and trap rows up to the forward boundary. It then hands
 * RegimeResearch.Days callbacks that price each placement either as a market entry or as a resting
 * order, both under the shared Exit. Kept adds state features from daily bars resampled from the
 * tape, and it keeps just the most recent tape's result.
 */
using System.Diagnostics;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

public readonly record struct DailyBar(DateOnly Date, int High, int Low, int Close);

/// <summary>
/// Market-state splitting of the scan placements. Daily bars are resampled from the tape itself. The exit is fixed in
/// advance: 4 ATR stop, 1.5 ATR target. Computed once per tape and cached: the state features are too expensive to
/// redo for every scheme.
/// </summary>
public static class RegimeService
{
    /// <summary>
    /// Both the market and the order callbacks in Compute score trades against this one exit.
    /// </summary>
    public static readonly SetupExit Exit = new(4d, 1.5d, new[] { 1d });

    /// <summary>
    /// Guards Cache. The whole computation runs inside the lock, so concurrent callers for the same
    /// tape wait for one result instead of computing it twice.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Holds at most one entry, because Kept clears it before each insert.
    /// </summary>
    private static readonly Dictionary<string, (RegimeDays Days, HistoryParts Parts, double[][] States)> Cache = [];

    public static RegimeResult Analyze(
        string root,
        ContinuousSeries series,
        MinuteTape tape,
        SessionCalendar calendar,
        Instrument instrument,
        BigTradeDays bigTrades,
        RegimeOptions options)
    {
        var kept = Kept(root, series, tape, calendar, instrument, bigTrades);
        return RegimeResearch.Measure(RegimeResearch.Variants(), kept.Days, kept.Parts, options);
    }

    public static RegimeStatesResult States(
        string root,
        ContinuousSeries series,
        MinuteTape tape,
        SessionCalendar calendar,
        Instrument instrument,
        BigTradeDays bigTrades)
    {
        var kept = Kept(root, series, tape, calendar, instrument, bigTrades);
        return RegimeStates.Measure(
            RegimeResearch.Variants(), kept.Days, kept.States, kept.Parts, 1000, 107);
    }

    private static (RegimeDays Days, HistoryParts Parts, double[][] States) Kept(
        string root,
        ContinuousSeries series,
        MinuteTape tape,
        SessionCalendar calendar,
        Instrument instrument,
        BigTradeDays bigTrades)
    {
        // Keys by root, bar count and the last bar's time. An empty tape uses 0 for the time, so
        // it gives "root|0:0".
        var signature = $"{root}|{tape.Count}:{(tape.Count > 0 ? tape.TimeAt(tape.Count - 1) : 0L)}";

        lock (Gate)
        {
            if (Cache.TryGetValue(signature, out var hit))
            {
                return hit;
            }

            var (days, parts) = Compute(RegimeResearch.Variants(), series, tape, calendar, instrument, bigTrades);
            // Features come only from daily bars through parts.ForwardTo, the same boundary the
            // scan and trap passes stop at.
            var byDate = RegimeStates.Features(DailyBars(tape, parts.ForwardTo));

            // Keeps states aligned index for index with days.Dates. A date with no feature row
            // gets a row of three NaNs instead of being dropped.
            var states = days.Dates
                .Select(d => byDate.TryGetValue(d, out var row) ? row : new[] { double.NaN, double.NaN, double.NaN })
                .ToArray();

            hit = (days, parts, states);

            // Clearing first keeps only the latest tape's result in memory.
            Cache.Clear();
            Cache[signature] = hit;
            return hit;
        }
    }

    /// <summary>
    /// Days up to and including <paramref name="through" /> only, so no forward day enters any state value.
    /// </summary>
    public static List<DailyBar> DailyBars(MinuteTape tape, DateOnly through) => tape
        .Periods(LabTimeframe.D1)
        .GroupBy(p => tape.DayAt(p.StartIndex).Date)
        .Where(g => g.Key <= through)
        .Select(g => new DailyBar(g.Key, g.Max(p => p.Bar.High), g.Min(p => p.Bar.Low), g.Last().Bar.Close))
        .ToList();

    private static (RegimeDays, HistoryParts) Compute(
        IReadOnlyList<RegimeVariant> variants,
        ContinuousSeries series,
        MinuteTape tape,
        SessionCalendar calendar,
        Instrument instrument,
        BigTradeDays bigTrades)
    {
        var watch = Stopwatch.StartNew();
        var parts = SetupRulesService.Parts(tape);

        var places = SetupScan.Run(
            tape, series, calendar, instrument, bigTrades,
            new TimeOnly(9, 29), new TimeOnly(15, 59),
            Array.Empty<SetupExit>(), null, parts.ForwardTo,
            0.50m, 1, true);

        // Maps a bar time to a trap direction. TryAdd keeps the first direction seen for a time
        // and ignores later duplicates.
        var traps = new Dictionary<long, int>();

        foreach (var row in TrapResearch.Run(
                     tape, series, instrument, calendar, new[] { 5 }, 0.50m, parts.ForwardTo))
        {
            traps.TryAdd(row.TimeMs, row.Direction);
        }

        var days = RegimeResearch.Days(
            variants,
            places,
            traps,
            market: (k, side) =>
            {
                var p = places[k];
                var day = tape.DayAt(p.Index);
                // Finds the tape index of the day's first bar, so p.Index - first is the
                // placement's offset inside day.Bars.
                int first = tape.LastAtOrBefore(day.Bars[0].OpenTimeMs);

                var (outcome, blocked) = SetupScan.Outcomes(
                    day.Bars, day.Session, p.Index - first, CutoffMs(day), side, p.Market.AtrM5, Exit, instrument, 0.50m, 1);

                return (outcome[0], blocked);
            },
            order: (k, side, kind, offsetAtr) =>
            {
                var p = places[k];
                var day = tape.DayAt(p.Index);
                int first = tape.LastAtOrBefore(day.Bars[0].OpenTimeMs);
                var atr = p.Market.AtrM5;

                // Without a positive ATR the order cannot be priced. It is reported as a NaN
                // outcome that was neither entered nor left unresolved.
                if (atr is null || atr.Value <= 0)
                {
                    return (double.NaN, false, false);
                }

                // The order price is the placement bar's close shifted by offsetAtr ATRs and
                // rounded. For example, close 5000, offset 0.5 and ATR 8 give 5004.
                int signal = tape.RawBar(p.Index).Close + (int)Math.Round(offsetAtr * atr.Value);

                var (outcome, entered, unresolved) = OrderModel.Outcome(
                    day.Bars, day.Session, p.Index - first, CutoffMs(day),
                    new OrderPlan(side, kind, signal, RegimeResearch.OrderLifetime),
                    atr.Value, Exit, instrument, 0.50m, 1);

                return (outcome[0], entered, unresolved);
            });

        Console.WriteLine(
            $"regime: {places.Count} places, {traps.Count} traps, {days.Dates.Length} days, " +
            $"{watch.Elapsed.TotalSeconds:0.0} s");

        return (days, parts);
    }

    /// <summary>
    /// Trading stops at whichever comes first: the replay's trading cutoff or one minute before the
    /// session close.
    /// </summary>
    internal static long CutoffMs(ContractDay day) =>
        Math.Min(RiskControlledReplay.TradingCutoffMs(day.Date), day.Session.CloseMs - SessionCalendar.MinuteMs);
}
