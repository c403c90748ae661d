/*
 * Computes two research results per root over the VpSwitches date window and returns them as a
 * VpStage2Report. For each root, Compute runs Rule80 once per option row, with a seeded
 * random-entry baseline. Verdict80 then judges the non-reference row across all roots and year
 * cells. For the same root, Compute walks the base scenario trades and marks each day narrow or
 * wide by its Day area width (Widths, Classify). Judge compares wanted-regime and other-regime
 * trades for both hypotheses, and Overall folds the per-root verdicts into one.
 */
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// Правило 80 % — готовая вероятность и стадия 2 гипотез:
/// узкая область → пробой и широкая область → возврат.
public static class VpStage2
{
    /// <summary>Достаточность правила 80 %: всего и внутри ячейки.</summary>
    public const int Min80Trades = 40, Min80CellTrades = 10;
    /// <summary>
    /// Starting seed for the random baseline; Compute adds one per root, so the first root in
    /// VpSwitches.Roots uses 152 and the next 153, and reordering the roots changes every baseline.
    /// </summary>
    public const int Seed = 152;
    /// <summary>
    /// MinWidthTrades is both the per-group trade floor in Judge and the history size Classify
    /// needs; MinYearTrades is the per-group floor inside one year.
    /// </summary>
    public const int MinWidthTrades = 20, MinYearTrades = 5;
    /// <summary>
    /// MaxP caps the baseline p value in Verdict80; MinBetterShare is the share of good variants
    /// that must show a positive difference in Judge.
    /// </summary>
    public const double MaxP = 0.05, MinBetterShare = 0.6;

    public static VpStage2Report Compute(LabCatalog lab, CancellationToken ct = default)
    {
        // ---- Готовая вероятность ------------------------------------------------
        var rows = new (string Id, string Title, bool Sight, Vp80Options O)[]
        {
            ("rule", "Правило 80 %: область дневной сессии, два получаса", false,
                new Vp80Options(false, 2)),
            ("wholeday", "Справочно: область всего дня", true, new Vp80Options(true, 2)),
            ("onehalf", "Справочно: один получас вместо двух", true, new Vp80Options(false, 1)),
        };
        // One accumulator per row id; each root appends its summary and its year cells.
        var rule80 = rows.ToDictionary(r => r.Id, _ => (Roots: new List<Vp80Root>(),
            Cells: new List<Vp80Cell>()));
        // ---- Стадия 2 -----------------------------------------------------------
        var width = new[] { Breakout, Return }.ToDictionary(h => h.Key,
            _ => new List<VpWidthRoot>());
        var seed = Seed;
        foreach (var root in VpSwitches.Roots)
        {
            var (series, tape, _) = lab.History(root);
            var calendar = SessionCalendar.ForRoot(root);
            var instrument = Instrument.ByRoot(root);
            foreach (var (id, _, _, o) in rows)
            {
                var (r, cells) = Rule80(root, tape, instrument, o, seed, ct);
                rule80[id].Roots.Add(r);
                rule80[id].Cells.AddRange(cells);
            }
            // Incremented after the row loop, so all three rows of one root share a seed.
            seed++;
            var trades = VpScenarios.Walk(root, VpSwitches.Query(VpSwitches.Base), series, tape,
                calendar, instrument, ct);
            // Regimes are computed once per root and reused by both hypotheses.
            var (narrow, days) = Widths(tape, VpSwitches.From, VpSwitches.To);
            foreach (var h in new[] { Breakout, Return })
                width[h.Key].Add(Judge(root, h, trades, narrow, days));
        }

        // Reference rows (Sight true) get a null verdict; only the rule row is judged.
        return new VpStage2Report(VpSwitches.From, VpSwitches.To, VpSwitches.ConfirmOn,
            rows.Select(r => new Vp80Result(r.Id, r.Title, r.Sight,
                r.Sight ? null : Verdict80(rule80[r.Id].Roots, rule80[r.Id].Cells),
                rule80[r.Id].Roots, rule80[r.Id].Cells)).ToList(),
            new[] { Breakout, Return }.Select(h => new VpWidthResult(h.Key, h.Title,
                Overall(width[h.Key].Select(x => x.Verdict)), width[h.Key])).ToList());
    }

    /// <summary>На каждый корень — готовая вероятность и разбивка по годам; seed у
    /// случайного входа фиксирован, ячейка считается на своём окне.</summary>
    public static (Vp80Root Root, List<Vp80Cell> Cells) Rule80(string root,
        MinuteTape tape, Instrument instrument, Vp80Options o, int seed,
        CancellationToken ct = default)
    {
        var trades = Vp80.Run(tape, instrument, VpSwitches.From, VpSwitches.To, o, ct);
        var (randomMeanR, p) = Vp80.Random(tape, instrument, trades, seed, 200);
        // Reward-to-risk is target distance over stop distance, both signed by Side, and the
        // denominator is at least 1. Example: long, entry 100, target 106, stop 98 gives 6 / 2 =
        // 3.
        var rewardRisks = trades.Select(t => (double)(t.Side * (t.Target - t.Entry)) /
            Math.Max(1, t.Side * (t.Entry - t.Stop))).OrderBy(x => x).ToList();
        // Keeps trades whose target is at least half the stop distance away, using the same floor
        // of 1.
        var rr05Trades = trades.Where(t => t.Side * (t.Target - t.Entry) >= 0.5 *
            Math.Max(1, t.Side * (t.Entry - t.Stop))).ToList();
        var cells = VpSwitches.Years().Select(y =>
        {
            var a = trades.Where(t => t.Date >= y.From && t.Date <= y.To).ToList();
            // Each cell carries a rounded mean and an unrounded average, and both are null when
            // the year has no trades.
            return new Vp80Cell(root, y.Year, a.Count, Mean(a.Select(t => t.R)),
                a.Count == 0 ? null : a.Average(t => t.R));
        }).ToList();
        // The median reward-to-risk is rounded to 3 places, and is null without trades.
        return (new Vp80Root(root, trades.Count, Mean(trades.Select(t => t.R)), randomMeanR, p,
            rewardRisks.Count == 0 ? null : Math.Round(Median(rewardRisks)!.Value, 3), rr05Trades.Count,
            Mean(rr05Trades.Select(t => t.R)), trades), cells);
    }

    /// <summary>Вердикт функции правила 80 % по (root × год). При недостатке сделок
    /// — few; иначе holds | no.</summary>
    public static string Verdict80(IReadOnlyList<Vp80Root> roots, IReadOnlyList<Vp80Cell> cells)
    {
        // Sample size is checked before any sign: no roots, a root under 40 trades or a year cell
        // under 10 all give few.
        if (roots.Count == 0 || roots.Any(r => r.Trades < Min80Trades) ||
            cells.Any(c => c.Trades < Min80CellTrades))
            return "few";
        // Holds needs every root positive with P at most 0.05 and every year cell positive; any
        // single failure gives no.
        var holds = roots.All(r => r.Exact > 0 && r.P <= MaxP) &&
            cells.All(c => c.Exact > 0);
        return holds ? "holds" : "no";
    }

    /// <summary>Ширина области (VAH − VAL) на каждый день и режим
    /// узкой области по ней.</summary>
    public static (Dictionary<DateOnly, bool> Narrow, int Days) Widths(
        MinuteTape tape, DateOnly from, DateOnly to)
    {
        var all = new List<(DateOnly Date, int Segment, int? Width)>();
        foreach (var d in tape.Days)
        {
            var i = tape.LastIndexOfDate(d.Date);
            // The last tape index for the date must map back to that same day; otherwise the day
            // is dropped.
            if (i < 0 || tape.DayAt(i).Date != d.Date) continue;
            // Width is VAH minus VAL, or null when Facts returns none; null days still enter the
            // sequence.
            int? width = VpScenarioRobot.Facts(tape, i, VpLevelSource.Day).Facts is { } f
                ? f.Area.Vah - f.Area.Val : null;
            all.Add((d.Date, tape.Segment(i), width));
        }
        return Classify(all, from, to);
    }

    /// <summary>Узкой считается ширина ниже медианы 20 последних ширин того же
    /// трека (не дальше 30 дней назад); для дней с историей меньше 20 значений
    /// режим не определён вовсе.</summary>
    public static (Dictionary<DateOnly, bool> Narrow, int Days) Classify(
        IReadOnlyList<(DateOnly Date, int Segment, int? Width)> seq, DateOnly from, DateOnly to)
    {
        var narrow = new Dictionary<DateOnly, bool>();
        var days = 0;
        for (var i = 0; i < seq.Count; i++)
        {
            // Days outside from..to are neither counted nor classified, but they stay in seq and
            // serve as history for later days.
            if (seq[i].Date < from || seq[i].Date > to) continue;
            // Counted before the null-width check, so days includes window days left without a
            // regime.
            days++;
            if (seq[i].Width is not int w) continue;
            var history = new List<int>();
            // Looks back at most 30 entries, stopping at the first segment change, and collects up
            // to 20 non-null widths; null widths use up reach without adding.
            for (var j = i - 1; j >= 0 && j >= i - 30 && history.Count < MinWidthTrades; j--)
            {
                if (seq[j].Segment != seq[i].Segment) break;
                if (seq[j].Width is int x) history.Add(x);
            }
            // A day with fewer than 20 widths stays out of narrow, and Judge then ignores its
            // trades.
            if (history.Count < MinWidthTrades) continue;
            history.Sort();
            // With exactly 20 sorted widths, entries 9 and 10 are the middle pair, so these
            // indices rely on MinWidthTrades being 20. Example: 12 and 14 give 13; a width of 12
            // is narrow, but 13 is not.
            narrow[seq[i].Date] = w < (history[9] + history[10]) / 2.0;
        }
        return (narrow, days);
    }

    #region Стадия 2

    /// <summary>
    /// Judged scenarios feed the verdict, while Shown ones appear only as variants. NarrowAllowed
    /// picks the wanted regime, and MinScenariosUp is how many judged scenarios need a positive
    /// median.
    /// </summary>
    public sealed record Hypothesis(string Key, string Title, string[] Judged, string[] Shown,
        int MinGood, bool NarrowAllowed, int MinScenariosUp);

    /// <summary>
    /// Wants narrow days, with at least 4 of its 5 judged scenarios up.
    /// </summary>
    public static readonly Hypothesis Breakout = new("breakout", "Узкая область → пробой",
        new[] { "A", "B2", "B3", "C2", "C3" }, Array.Empty<string>(), 80, true, 4);
    /// <summary>
    /// Wants wide days and needs both judged scenarios up.
    /// </summary>
    public static readonly Hypothesis Return = new("return", "Широкая область → возврат",
        new[] { "B1", "C1" }, new[] { "D1", "D2" }, 40, false, 2);

    public static readonly string[] AreaStops = { "S1", "S2", "S3" };

    public static VpWidthRoot Judge(string root, Hypothesis h,
        IReadOnlyDictionary<string, List<VpTrade>> trades,
        IReadOnlyDictionary<DateOnly, bool> narrow, int days)
    {
        var variants = new List<VpWidthVariant>();
        var good = new List<(string Scenario, string Stop, double Diff, List<VpTrade> Trades)>();
        // Ordinal key order keeps the variant list deterministic; keys split on '-' into scenario
        // and stop.
        foreach (var (key, set) in trades.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var p = key.Split('-');
            if (!h.Judged.Contains(p[0]) && !h.Shown.Contains(p[0])) continue;
            // Only in-window trades on days with a defined regime are compared.
            var inWindow = set.Where(t => t.Date >= VpSwitches.From &&
                t.Date <= VpSwitches.To && narrow.ContainsKey(t.Date)).ToList();
            var wanted = inWindow.Where(t => narrow[t.Date] == h.NarrowAllowed).ToList();
            var rest = inWindow.Where(t => !(narrow[t.Date] == h.NarrowAllowed)).ToList();
            var mean = Mean(wanted.Select(t => t.R));
            var restR = Mean(rest.Select(t => t.R));
            // The displayed difference uses Gross R, while the verdict uses each trade's R.
            double? diff = wanted.Count == 0 || rest.Count == 0 ? null
                : Math.Round(wanted.Average(Gross) - rest.Average(Gross), 4);
            variants.Add(new VpWidthVariant(key, p[0], p[1], wanted.Count, rest.Count,
                mean, restR, diff));
            // Good needs a judged scenario with at least 20 trades per group; it keeps all
            // in-window trades for the yearly split.
            if (h.Judged.Contains(p[0]) && wanted.Count >= MinWidthTrades &&
                rest.Count >= MinWidthTrades)
                good.Add((p[0], p[1], wanted.Average(t => t.R) - rest.Average(t => t.R),
                    inWindow));
        }

        var per = h.Judged.ToDictionary(s => s,
            s => Round(Median(good.Where(g => g.Scenario == s).Select(g => g.Diff).ToList())));
        // A scenario with no good variants has a null median and is not counted.
        var up = h.Judged.Count(s =>
            Median(good.Where(g => g.Scenario == s).Select(g => g.Diff).ToList()) is > 0);
        // Area-stop variants (S1–S3) and all other stops are summarized separately.
        var signedMedians = Median(good.Where(g => AreaStops.Contains(g.Stop))
            .Select(g => g.Diff).ToList());
        var secondaryMedians = Median(good.Where(g => !AreaStops.Contains(g.Stop))
            .Select(g => g.Diff).ToList());
        var share = good.Count == 0 ? null
            : (double?)Math.Round(good.Count(g => g.Diff > 0) / (double)good.Count, 4);
        // Per year, a good variant contributes only when both groups have at least 5 trades; the
        // year value is null when none do.
        var years = VpSwitches.Years().ToDictionary(y => y.Year, y =>
        {
            var ratios = new List<double?>();
            foreach (var g in good)
            {
                var window = g.Trades.Where(t => t.Date >= y.From && t.Date <= y.To).ToList();
                var wanted = window.Where(t => narrow[t.Date] == h.NarrowAllowed).ToList();
                var rest = window.Where(t => narrow[t.Date] != h.NarrowAllowed).ToList();
                ratios.Add(wanted.Count < MinYearTrades || rest.Count < MinYearTrades ? null
                    : wanted.Average(t => t.R) - rest.Average(t => t.R));
            }
            return Median(ratios.OfType<double>().ToList());
        });
        string verdict;
        // Too few good variants gives few regardless of sign; otherwise a null share, median or
        // year value compares false, which blocks helps.
        verdict = good.Count < h.MinGood ? "few"
            : share >= MinBetterShare && up >= h.MinScenariosUp &&
            signedMedians > 0 && secondaryMedians > 0 && years.Values.All(v => v > 0)
            ? "helps" : "no";

        // The median Gross difference over all variants, shown ones included, skipping values
        // under 0.05 in size; it is reported only.
        var sensitivity = Median(variants.Where(v => v.GrossDiff is { } x &&
            Math.Abs(x) >= 0.05).Select(v => v.GrossDiff!.Value).ToList());
        return new VpWidthRoot(root, days, narrow.Count, good.Count, share,
            Round(Median(good.Select(g => g.Diff).ToList())), per, up,
            Round(signedMedians), Round(secondaryMedians), years.ToDictionary(x => x.Key,
                x => Round(x.Value)), Round(sensitivity), verdict, variants);
    }

    /// <summary>Gross R: результат сделки в тиках на риск |вход − стоп|.</summary>
    public static double Gross(VpTrade t)
    {
        // Any side other than "Long" counts as short.
        var side = t.Side == "Long" ? 1 : -1;
        // Risk is at least one tick. Example: short, entry 200, exit 190, stop 205 gives 10 / 5 =
        // 2.
        return (double)(side * (t.ExitTicks - t.EntryTicks)) /
            Math.Max(1, Math.Abs(t.EntryTicks - t.StopTicks));
    }

    /// <summary>Итог гипотезы по корням: holds, если все корни helps; иначе few,
    /// если хоть один корень few; иначе no.</summary>
    public static string Overall(IEnumerable<string> perRoot)
    {
        var all = perRoot.ToList();
        // An empty list gives no, and few takes precedence over no.
        return all.Count > 0 && all.All(v => v == "helps") ? "holds"
            : all.Any(v => v == "few") ? "few" : "no";
    }

    #endregion

    private static double? Mean(IEnumerable<double> v)
    {
        var list = v.ToList();
        return list.Count == 0 ? null : Math.Round(list.Average(), 4);
    }

    private static double? Round(double? v) => v is null ? null : Math.Round(v.Value, 4);

    private static double? Median(List<double> v)
    {
        if (v.Count == 0) return null;
        // Sorts the given list in place, and callers pass fresh lists. An even count averages the
        // middle pair, so 1, 3, 5, 7 gives 4.
        v.Sort();
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2.0;
    }
}
