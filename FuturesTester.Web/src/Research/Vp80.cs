/*
 * Backtests a trade on the regular session returning into the value area, and compares it with
 * randomly timed entries. Run walks the tape's days within the date range and calls Day. Day finds
 * the bar at the regular open and takes the area either from the whole-day profile or from the
 * regular-session facts. It then scans half-hour buckets until enough consecutive ones close
 * inside the area, and traces the trade through VpCore.Trace. Day also records the bar-index
 * window that Random later draws entry minutes from, replaying each trade's stop and target
 * distances with a seeded generator.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>See <see cref="Vp80.Run"/>.</summary>
public sealed record Vp80Trade(DateOnly Date, int Side, long DecisionMs, int Entry, int Stop, int Target, double R,
    string Exit, long ExitMs, int Val, int Vah, int Decided, int RandomFrom, int RandomTo, int Risk = 0, int Way = 0);

/// <summary>Regular session opening outside the value area, then closing back inside it for the required number of
/// consecutive half-hours; the trade targets the far edge of the area with a stop beyond the half-hours' extremes.</summary>
public static class Vp80
{
    /// <summary>
    /// Buckets are counted from the open as k = (bar open time − open) / HalfHour.
    /// </summary>
    private const long HalfHour = 1_800_000;

    /// <summary>Outcomes in day order, at most one trade per day within <paramref name="from"/>..<paramref name="to"/>.</summary>
    public static List<Vp80Trade> Run(MinuteTape tape, Instrument instrument, DateOnly from, DateOnly to,
        Vp80Options o, CancellationToken ct = default)
    {
        var trades = new List<Vp80Trade>();
        foreach (var day in tape.Days)
        {
            ct.ThrowIfCancellationRequested();
            if (day.Date < from || day.Date > to || day.Bars.Count == 0) continue;
            var outcome = Day(tape, day, instrument, o);
            if (outcome is not null) trades.Add(outcome);
        }
        return trades;
    }

    /// <summary>The day's trade, or <c>null</c>.</summary>
    public static Vp80Trade? Day(MinuteTape tape, ContractDay day, Instrument instrument, Vp80Options o)
    {
        var bars = day.Bars;
        var openMs = TradingCalendar.NewYorkToUtcMs(day.Date.ToDateTime(tape.Rth.Open));
        var closeMs = TradingCalendar.NewYorkToUtcMs(day.Date.ToDateTime(tape.Rth.Close));
        // A session that ends before the regular close, as on a shortened day, yields no trade.
        if (day.Session.CloseMs < closeMs) return null;
        int start = -1;
        for (var i = 0; i < bars.Count; i++) if (bars[i].OpenTimeMs == openMs) { start = i; break; }
        if (start < 0) return null;
        var decision = tape.LastAtOrBefore(openMs);
        // The tape minute must sit exactly at the open, since the profile levels are read as of
        // that minute.
        if (decision < 0 || tape.TimeAt(decision) != openMs) return null;
        VpLevels? level = o.WholeDayArea
            ? VpCore.Levels(tape, ProfileKind.Day, new[] { decision })[0]
            : VpScenarioRobot.RthFacts(tape, decision) is { } rth ? rth.Area : null;
        // Closes must lie strictly between Val and Vah in whole ticks, so an area narrower than 2
        // ticks, e.g. Val 100 and Vah 101, has no room for one.
        if (level is not { } r || r.Vah - r.Val < 2) return null;
        var open = bars[start].Open;
        // Opening above Vah gives a short (−1) aiming down at Val; opening below Val gives a long
        // (1) aiming up at Vah.
        int side = open > r.Vah ? -1 : open < r.Val ? 1 : 0;
        if (side == 0) return null;
        var rthCutoffMs = Math.Min(RiskControlledReplay.TradingCutoffMs(day.Date), day.Session.CloseMs - SessionCalendar.MinuteMs);
        // A signal must finish at least an hour before the regular close.
        var cutoff = closeMs - 2 * HalfHour;
        var hi = new Dictionary<int, int>();
        var lo = new Dictionary<int, int>();
        var closedInside = new Dictionary<int, bool>();
        for (var a = start; a < bars.Count; a++)
        {
            var b = bars[a];
            if (b.OpenTimeMs >= rthCutoffMs || b.OpenTimeMs + SessionCalendar.MinuteMs > cutoff) break;
            // Touching the target edge before any signal ends the day with no trade.
            if (side < 0 ? b.Low <= r.Val : b.High >= r.Vah) return null;
            // For example, a bar opening 45 minutes after the open gives k = 2,700,000 / 1,800,000
            // = 1.
            var k = (int)((b.OpenTimeMs - openMs) / HalfHour);
            hi[k] = Math.Max(hi.GetValueOrDefault(k, int.MinValue), b.High);
            lo[k] = Math.Min(lo.GetValueOrDefault(k, int.MaxValue), b.Low);
            // Only a bucket's last minute records its close. If that minute is missing, the bucket
            // has no entry and counts as not inside.
            if (b.OpenTimeMs + SessionCalendar.MinuteMs != openMs + (k + 1) * HalfHour) continue;
            closedInside[k] = b.Close > r.Val && b.Close < r.Vah;
            // Every required half-hour, ending with the current one, must have closed strictly
            // inside the area.
            var signal = k - (o.HalfHours - 1) >= 0
                && Enumerable.Range(k - (o.HalfHours - 1), o.HalfHours).All(x => closedInside.GetValueOrDefault(x));
            if (!signal) continue;
            var first = k - (o.HalfHours - 1);
            // The stop sits one tick beyond the outer edge or the signal buckets' extreme. For a
            // short with Vah 100 and bucket highs 102 and 99, the stop is 103.
            var stop = side < 0 ? Math.Max(r.Vah, Enumerable.Range(first, o.HalfHours).Max(x => hi[x])) + 1
                : Math.Min(r.Val, Enumerable.Range(first, o.HalfHours).Min(x => lo[x])) - 1;
            var target = side < 0 ? r.Val : r.Vah;
            // Market order filled at the next minute's open, with a 60-minute lifetime, 0.50
            // commission per side and 1 tick of slippage. Stop and target are absolute prices
            // here.
            var entry = VpCore.Trace(bars, day.Session, a, rthCutoffMs,
                new VpOrder(side, null, stop, target),
                60, instrument, 0.50m, 1, false);
            if (!entry.Filled || entry.Unknown) return null;
            // The window starts where the earliest signal could end; e.g. two half-hours give open
            // + 60 minutes. exitCutoff floors the cutoff to a whole half-hour.
            var randomFromMs = openMs + o.HalfHours * HalfHour;
            var exitCutoff = openMs + (cutoff - openMs) / HalfHour * HalfHour;
            int randomFrom = -1, randomTo = -1;
            for (var i = start; i < bars.Count; i++)
            {
                var t = bars[i].OpenTimeMs;
                if (t + SessionCalendar.MinuteMs < randomFromMs) continue;
                // The window keeps bars that end between those bounds and open before the trading
                // cutoff.
                if (t + SessionCalendar.MinuteMs > exitCutoff || t >= rthCutoffMs) break;
                if (randomFrom < 0) randomFrom = i;
                randomTo = i;
            }
            return new Vp80Trade(day.Date, side, b.OpenTimeMs, entry.EntryTicks, stop, target, entry.R,
                entry.Exit ?? "", entry.ExitMs, r.Val, r.Vah, a, randomFrom, randomTo, Math.Max(1, entry.StopTicks), Math.Max(1, entry.TargetTicks));
        }
        return null;
    }

    /// <summary>Mean R of randomly timed entries per run, averaged over runs, and the share of runs whose mean R
    /// reaches the actual average. Null when the actual set is empty.</summary>
    public static (double? MeanR, double? P) Random(MinuteTape tape, Instrument instrument,
        IReadOnlyList<Vp80Trade> trades, int seed, int runs = 200)
    {
        if (trades.Count == 0) return (null, null);
        // ToDictionary throws if the tape holds two days with the same date.
        var days = tape.Days.ToDictionary(d => d.Date);
        var actual = trades.Average(t => t.R);
        var rng = new Random(seed);
        var results = new List<double>();
        for (var run = 0; run < runs; run++)
        {
            var total = 0.0; var filled = 0;
            foreach (var t in trades)
            {
                if (t.RandomFrom < 0 || !days.TryGetValue(t.Date, out var day)) continue;
                // Picks a bar index uniformly from RandomFrom through RandomTo inclusive.
                var decision = t.RandomFrom + rng.Next(t.RandomTo - t.RandomFrom + 1);
                var cutoff = Math.Min(RiskControlledReplay.TradingCutoffMs(day.Date), day.Session.CloseMs - SessionCalendar.MinuteMs);
                // A trade with Risk 0 falls back to its entry-to-stop distance, with a minimum of
                // 1 tick.
                var risk = t.Risk > 0 ? t.Risk : Math.Max(1, t.Side * (t.Entry - t.Stop));
                var way = t.Way > 0 ? t.Way : Math.Max(1, t.Side * (t.Target - t.Entry));
                var o = VpCore.Trace(day.Bars, day.Session, decision, cutoff, new VpOrder(t.Side, null, risk, way),
                    60, instrument, 0.50m, 1, true);
                if (!o.Filled || o.Unknown) continue;
                total += o.R; filled++;
            }
            // Runs without fills are dropped, so P counts only runs that traded.
            if (filled > 0) results.Add(total / filled);
        }
        if (results.Count == 0) return (null, null);
        // P is the share of runs whose mean reaches the actual mean; e.g. 10 of 200 runs gives
        // 0.05.
        return (Math.Round(results.Average(), 4), Math.Round((double)results.Count(m => m >= actual) / results.Count, 4));
    }
}
