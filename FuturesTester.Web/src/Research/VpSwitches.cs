/*
 * Compares trade mechanics for each root against an unchanged base and gives each a verdict.
 * Compare first works out the days on which every data source is present, via CommonDays. It then
 * walks the base and each arm over the fixed window and keeps only trades on those days. Judge
 * splits the window into two years and scores each year in Cell, comparing per-variant mean R of
 * the arm against the base. Combine then merges the yearly verdicts into one.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>A root's day counts: tradable days, days common to all sources and days left out.</summary>
public sealed record VpSwitchDays(string Root, int Days, int Common, int Excluded);

/// <summary>The whole switch compare: its window, the day counts per root and the verdicts.</summary>
public sealed record VpSwitchReport(DateOnly From, DateOnly To, DateOnly ConfirmOn, IReadOnlyList<VpSwitchDays> Days, IReadOnlyList<VpSwitchResult> Switches);

/// <summary>The switch vote: which mechanics pay against the unchanged base.</summary>
public static class VpSwitches
{
    /// <summary>
    /// A variant is counted in a cell only when both base and arm have at least this many trades in
    /// that year.
    /// </summary>
    public const int MinTrades = 20;
    /// <summary>
    /// A cell needs at least this many usable variants, or it reports "few".
    /// </summary>
    public const int MinVariants = 150;
    /// <summary>
    /// At least this many of the four types A–D must have a positive median difference.
    /// </summary>
    public const int MinTypesUp = 3;
    /// <summary>
    /// At least this share of usable variants must have a positive difference.
    /// </summary>
    public const double MinBetterShare = 0.6;

    public static readonly DateOnly From = new(2024, 10, 23), To = new(2026, 10, 23), ConfirmOn = new(2027, 4, 23);

    public static readonly string[] Roots = { "MNQ", "MGC" };

    /// <summary>Как было — the reference every verdict compares against.</summary>
    public static readonly VpSwitchArm Base = new("base", "Как было", VpLevelSource.Day, false, Reference: true);

    /// <summary>
    /// Arms flagged as reference (morning, both) are still walked and scored per year, but Judge
    /// gives them no combined verdict.
    /// </summary>
    public static readonly IReadOnlyList<VpSwitchArm> Arms =
    [
        new("rth", "Уровни и тип дня по дневной сессии", VpLevelSource.Rth, false, false),
        new("medians", "Фильтр медиан", VpLevelSource.Day, true, false),
        new("morning", "Справочно: уровни всего дня, тип дня по утру", VpLevelSource.DayMorning, false, true),
        new("both", "Справочно: дневная сессия и медианы вместе", VpLevelSource.Rth, true, true),
    ];

    public static VpQuery Query(VpSwitchArm arm) =>
        new(From, To, VpSessions.America, 0.5, 5,
            VpProtect.None, arm.Source, arm.Medians);

    /// <summary>
    /// The shared days: days where the whole-day facts, the RTH facts and every Globex
    /// median before the open exist together. All arms are compared on these days only.
    /// </summary>
    public static (HashSet<DateOnly> Days, int Tradable) CommonDays(MinuteTape tape,
        DateOnly from, DateOnly to)
    {
        var days = new HashSet<DateOnly>();
        var tradable = 0;
        var medians = tape.Indicators.Median(MedianMode.Globex);
        foreach (var day in tape.Days)
        {
            // Days outside the window or without bars count toward neither total.
            if (day.Date < from || day.Date > to || day.Bars.Count == 0) continue;
            var first = tape.LastIndexOfDate(day.Date);
            // Only days whose looked-up index maps back to the same date are tradable.
            if (first < 0 || tape.DayAt(first).Date != day.Date) continue;
            tradable++;
            // A tradable day becomes common only if whole-day facts, RTH facts and every Globex
            // median exist.
            if (VpScenarioRobot.Facts(tape, first, VpLevelSource.Day).Facts is null) continue;
            if (VpScenarioRobot.Facts(tape, first, VpLevelSource.Rth).Facts is null) continue;
            // One millisecond before 09:30 New York time, so the bar used lies strictly before the
            // open and must still belong to the same day.
            var at = tape.LastAtOrBefore(TradingCalendar.NewYorkToUtcMs(day.Date.ToDateTime(new(9, 30))) - 1);
            if (at < 0 || tape.DayAt(at).Date != day.Date) continue;
            if (medians.Any(m => double.IsNaN(m.Values[at]))) continue;
            days.Add(day.Date);
        }
        return (days, tradable);
    }

    public static (VpSwitchDays Days, IReadOnlyList<VpSwitchResult> Switches) Compare(string root,
        ContinuousSeries series, MinuteTape tape, SessionCalendar calendar,
        Instrument instrument, CancellationToken ct = default)
    {
        var (common, tradable) = CommonDays(tape, From, To);
        // Every arm is filtered to the same common days, so base and arms are compared on
        // identical dates.
        var baseTrades = OnDays(VpScenarios.Walk(root, Query(Base), series, tape, calendar, instrument, ct), common);
        var switches = new List<VpSwitchResult>();
        foreach (var arm in Arms)
        {
            var trades = OnDays(VpScenarios.Walk(root, Query(arm), series, tape, calendar, instrument, ct), common);
            switches.Add(Judge(root, arm, baseTrades, trades));
        }
        // Excluded counts tradable days that failed any of the data checks.
        return (new(root, tradable, common.Count, tradable - common.Count), switches);
    }

    /// <summary>
    /// Keeps every variant key even when its filtered list ends up empty.
    /// </summary>
    private static Dictionary<string, List<VpTrade>> OnDays(Dictionary<string, List<VpTrade>> trades,
        HashSet<DateOnly> common) =>
        trades.ToDictionary(x => x.Key, x => x.Value.Where(t => common.Contains(t.Date)).ToList());

    /// <summary>A cell reports only where both mechanisms have enough trades.</summary>
    public static VpSwitchCell Cell(string root, string year, DateOnly from, DateOnly to,
        IReadOnlyDictionary<string, List<VpTrade>> baseTrades,
        IReadOnlyDictionary<string, List<VpTrade>> armTrades)
    {
        var diffs = new List<(string Type, double Diff)>();
        foreach (var (key, bt) in baseTrades)
        {
            var b = bt.Where(t => t.Date >= from && t.Date <= to).ToList();
            // A variant missing from the arm counts as empty, so the MinTrades check drops it.
            var a = (armTrades.TryGetValue(key, out var t2) ? t2 : [])
                .Where(t => t.Date >= from && t.Date <= to).ToList();
            if (b.Count < MinTrades || a.Count < MinTrades) continue;
            // For example, arm mean 0.30 R against base mean 0.10 R gives +0.20 under the key's
            // first letter.
            diffs.Add((TypeOf(key), a.Average(t => t.R) - b.Average(t => t.R)));
        }
        // A type with no usable variants gets a null median.
        var byType = new[] { "A", "B", "C", "D" }
            .ToDictionary(t => t, t => Median(diffs.Where(d => d.Type == t).Select(d => d.Diff).ToList()));
        // Null medians are not counted as positive.
        var up = byType.Values.Count(m => m > 0);
        var share = diffs.Count == 0 ? (double?)null
            : Math.Round((double)diffs.Count(d => d.Diff > 0) / diffs.Count, 4);
        // "few" takes priority over "no". For example, 140 variants give "few" whatever the share;
        // 180 variants with 117 positive (share 0.65) and three types up give "helps".
        var verdict = diffs.Count < MinVariants || share < MinBetterShare || up < MinTypesUp
            ? (diffs.Count < MinVariants ? "few" : "no") : "helps";
        var med = Median([.. diffs.Select(d => d.Diff)]);
        return new(root, year, from, to, diffs.Count, share, med is null ? null : Math.Round(med.Value, 4),
            byType.ToDictionary(x => x.Key, x => x.Value is null ? null : (double?)Math.Round(x.Value.Value, 4)),
            up, verdict);
    }

    /// <summary>Helps only when every year helps; otherwise few if any year lacks evidence, else no.</summary>
    public static string Combine(IEnumerable<VpSwitchCell> cells)
    {
        var list = cells.ToList();
        // An empty list gives "no". Otherwise all "helps" gives "helps", else any "few" gives
        // "few", else "no".
        return list.Count > 0 && list.All(c => c.Verdict == "helps") ? "helps"
            : list.Any(c => c.Verdict == "few") ? "few" : "no";
    }

    /// <summary>
    /// The cells and their combined verdict for one variant against its base.
    /// Pure, so the combination rule is tested on constructed evidence.
    /// </summary>
    public static VpSwitchResult Judge(string root, VpSwitchArm arm,
        IReadOnlyDictionary<string, List<VpTrade>> baseTrades,
        IReadOnlyDictionary<string, List<VpTrade>> armTrades)
    {
        var cells = Years().Select(y => Cell(root, y.Year, y.From, y.To, baseTrades, armTrades)).ToList();
        // Per-variant totals cover the whole window rather than a single year, and variants found
        // only in the arm are left out.
        var variants = baseTrades.Keys.Select(k =>
        {
            var b = baseTrades[k];
            var a = armTrades.TryGetValue(k, out var t) ? t : [];
            return new VpSwitchVariant(k, TypeOf(k), b.Count, a.Count, Mean(b), Mean(a),
                Math.Round(b.Sum(t => t.R), 3), Math.Round(a.Sum(t => t.R), 3));
        }).ToList();
        // Reference arms keep their cells but carry a null combined verdict.
        return new(arm.Key, arm.Title, arm.Reference,
            arm.Reference ? null : Combine(cells), cells,
            new Dictionary<string, IReadOnlyList<VpSwitchVariant>> { [root] = variants });
    }

    /// <summary>
    /// Year one runs 2024-10-23 to 2025-10-22, and year two runs 2025-10-23 to 2026-10-23, both
    /// inclusive.
    /// </summary>
    public static IReadOnlyList<(string Year, DateOnly From, DateOnly To)> Years() =>
        [("1-й год", From, From.AddYears(1).AddDays(-1)), ("2-й год", From.AddYears(1), To)];

    /// <summary>
    /// The variant type is the key's first character, and an empty key throws.
    /// </summary>
    public static string TypeOf(string key) => key[..1];

    private static double? Mean(List<VpTrade> t) => t.Count == 0 ? null : Math.Round(t.Average(x => x.R), 4);

    private static double? Median(List<double> v)
    {
        if (v.Count == 0) return null;
        // Sorts the caller's list in place. For example, {1, 3, 2, 4} sorts to 1, 2, 3, 4, and the
        // median is (2+3)/2 = 2.5.
        v.Sort();
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }
}

/// <summary>A result saved for the browser tab.</summary>
public sealed record VpSaved<T>(DateTime ComputedUtc, T Report);
