using System;
using System.Collections.Generic;
using System.Linq;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Analysis;

/// <summary>
/// Result of composing a front-month series from (possibly overlapping) CSV sources.
/// Pure: no file I/O, so every rule — duplicate resolution, discrepancy, the roll with
/// its spread — is testable on plain rows.
/// </summary>
public sealed class FrontMonthAnalysis
{
    /// <summary>One front-month pick per trading day, cash session only.</summary>
    public required IReadOnlyList<FrontDay> FrontDays { get; init; }

    /// <summary>The edits between consecutive days where the contract changes.</summary>
    public required IReadOnlyList<Roll> Rolls { get; init; }

    /// <summary>
    /// Weekdays inside the covered range with no data at all — the usual cause of the
    /// chart's dotted line: a price change that isn't there.
    /// </summary>
    public required IReadOnlyList<DateOnly> MissingWeekdays { get; init; }

    /// <summary>Per pair of sources sharing a contract: how much they agree.</summary>
    public required IReadOnlyList<SourceOverlap> Overlaps { get; init; }

    /// <param name="bySource">
    /// Every readable CSV, in the order the caller listed it — first wins on a duplicate,
    /// so "latest" (name-descending) goes first, as everywhere else here.
    /// </param>
    public static FrontMonthAnalysis Run(
        Instrument instrument,
        IReadOnlyList<(string Source, ContractSymbol Contract, Bar[] Bars)> bySource,
        Func<ContractSymbol, DateOnly>? expiry = null)
    {
        expiry ??= c => c.ThirdFriday();
        var overlaps = new List<SourceOverlap>();
        var merged = new Dictionary<ContractSymbol, Bar[]>();
        foreach (var group in bySource.GroupBy(x => x.Contract))
        {
            var csvs = group.ToList();
            merged[group.Key] = MergeSources(csvs.Select(x => x.Bars));
            // Each later source is compared only against the first, not pairwise against the
            // others.
            for (var i = 1; i < csvs.Count; i++)
                overlaps.Add(Compare(instrument, group.Key, csvs[0].Source, csvs[0].Bars, csvs[i].Source, csvs[i].Bars));
        }

        // Daily stats per contract, volume included.
        var stats = merged.ToDictionary(kv => kv.Key, kv => DailyStats(kv.Value));
        // A date appears here once any contract has a bar that trading day, so ranked below is
        // never empty.
        var dates = stats.Values.SelectMany(d => d.Keys).Distinct().Order().ToList();
        var front = new List<FrontDay>();
        foreach (var date in dates)
        {
            var ranked = stats.Where(kv => kv.Value.ContainsKey(date))
                .Select(kv => (Contract: kv.Key, kv.Value[date]))
                .OrderByDescending(x => x.Item2.Volume).ThenBy(x => x.Contract)
                .ToList();
            // Ties on volume go to the lower contract symbol, so the pick is stable across runs.
            // The runner-up volume is 0 when only one contract traded that day.
            front.Add(new FrontDay(date, ranked[0].Contract, ranked[0].Item2,
                ranked.Count > 1 ? ranked[1].Item2.Volume : 0));
        }

        var rolls = new List<Roll>();
        for (var i = 1; i < front.Count; i++)
        {
            var prev = front[i - 1];
            var cur = front[i];
            if (prev.Contract == cur.Contract) continue;
            // The spread is taken on the old front's last day, not the roll day, since the new
            // contract is often thin at the switch. Null when the two never printed at the same
            // minute that day.
            var (spread, atMs) = LastCommonSpread(instrument, merged[prev.Contract], merged[cur.Contract], prev.Date);
            // Days to expiry are counted from the roll day to the old contract's expiry, e.g.
            // expiry on the 20th and a roll on the 12th gives 8. The last flag marks a switch back
            // to an earlier contract.
            rolls.Add(new Roll(cur.Date, prev.Contract, cur.Contract,
                expiry(prev.Contract).DayNumber - cur.Date.DayNumber,
                spread, atMs, cur.Contract.CompareTo(prev.Contract) < 0));
        }

        var missing = new List<DateOnly>();
        if (front.Count > 0)
        {
            var sessions = front.Select(f => f.Date).ToHashSet();
            // The range is bounded by the first and last front days, so a gap before or after the
            // data is never reported.
            for (var d = front[0].Date; d <= front[^1].Date; d = d.AddDays(1))
                if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !sessions.Contains(d))
                    missing.Add(d);
        }
        return new FrontMonthAnalysis
        {
            FrontDays = front,
            Rolls = rolls,
            MissingWeekdays = missing,
            Overlaps = overlaps,
        };
    }

    /// <summary>Sorted by open time, duplicate timestamps resolved by the first source.</summary>
    public static Bar[] MergeSources(IEnumerable<Bar[]> sources)
    {
        var byTime = new Dictionary<long, Bar>();
        foreach (var s in sources)
            foreach (var b in s)
                byTime.TryAdd(b.OpenTimeMs, b);
        return byTime.Values.OrderBy(b => b.OpenTimeMs).ToArray();
    }

    /// <summary>The cash session per trading date, volume included. Sorted input assumed.</summary>
    public static Dictionary<DateOnly, DayStat> DailyStats(IReadOnlyList<Bar> bars)
    {
        var days = new Dictionary<DateOnly, DayStat>();
        var i = 0;
        while (i < bars.Count)
        {
            var date = TradingCalendar.TradingDate(bars[i].OpenTimeMs);
            var first = i;
            long volume = 0;
            var maxGapMinutes = 0;
            // A day's bars must be contiguous. Unsorted input would split one date into runs, and
            // the last run would overwrite the others.
            while (i < bars.Count && TradingCalendar.TradingDate(bars[i].OpenTimeMs) == date)
            {
                volume += bars[i].Volume;
                // This counts the missing minutes between consecutive bars, e.g. opens at 10:00
                // and 10:04 give a gap of 3. Consecutive minutes give 0.
                if (i > first) maxGapMinutes = Math.Max(maxGapMinutes, (int)((bars[i].OpenTimeMs - bars[i - 1].OpenTimeMs) / 60_000) - 1);
                i++;
            }
            days[date] = new DayStat(i - first, volume, bars[first].OpenTimeMs, bars[i - 1].OpenTimeMs, maxGapMinutes);
        }
        return days;
    }

    /// <summary>
    /// At roll time the new front is usually still thin, so snap the spread back to the
    /// last instant of the given trading day at which both contracts printed.
    /// </summary>
    private static (double? Spread, long? AtMs) LastCommonSpread(Instrument instrument, Bar[] current, Bar[] next, DateOnly date)
    {
        var nextByTime = next.Where(b => TradingCalendar.TradingDate(b.OpenTimeMs) == date)
            .ToDictionary(b => b.OpenTimeMs);
        for (var i = current.Length - 1; i >= 0; i--)
        {
            var b = current[i];
            var d = TradingCalendar.TradingDate(b.OpenTimeMs);
            // The current contract's bars run past the given day, so later days are skipped and
            // the scan stops at the first earlier day.
            if (d > date) continue;
            if (d < date) break;
            if (nextByTime.TryGetValue(b.OpenTimeMs, out var n))
                return (instrument.FromTicks(n.Close - b.Close), b.OpenTimeMs);
        }
        return (null, null);
    }

    public static (double? Spread, long? AtMs) SpreadAt(Instrument instrument, Bar[] current, Bar[] next, long atMs)
    {
        // Only the 24 hours ending at atMs count, i.e. (atMs - 86,400,000, atMs].
        var nextByTime = next.Where(b => b.OpenTimeMs <= atMs && b.OpenTimeMs > atMs - 86_400_000)
            .ToDictionary(b => b.OpenTimeMs);
        for (var i = current.Length - 1; i >= 0; i--)
        {
            var b = current[i];
            if (b.OpenTimeMs > atMs) continue;
            if (b.OpenTimeMs <= atMs - 86_400_000) break;
            if (nextByTime.TryGetValue(b.OpenTimeMs, out var n))
                return (instrument.FromTicks(n.Close - b.Close), b.OpenTimeMs);
        }
        return (null, null);
    }

    private static SourceOverlap Compare(Instrument instrument, ContractSymbol c,
        string a, Bar[] barsA, string b, Bar[] barsB)
    {
        // ToDictionary throws if barsB repeats a timestamp. Each source's bars are therefore
        // assumed to be unique by time.
        var other = barsB.ToDictionary(x => x.OpenTimeMs);
        int common = 0, agree = 0, maxAbs = 0;
        foreach (var bar in barsA)
        {
            if (!other.TryGetValue(bar.OpenTimeMs, out var o)) continue;
            common++;
            // Agreement means the whole bars are equal, whereas maxAbs only measures the close.
            if (bar == o) agree++;
            maxAbs = Math.Max(maxAbs, Math.Abs(bar.Close - o.Close));
        }
        return new SourceOverlap(c, a, b, common, agree, instrument.FromTicks(maxAbs));
    }
}
