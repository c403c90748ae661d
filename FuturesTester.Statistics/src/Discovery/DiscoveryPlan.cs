/*
 * Describes, per strategy, which parameters a discovery run searches and which date ranges were
 * already looked at. For builds a plan with core and secondary parameter specs and a risk ladder.
 * WithViewed returns a copy whose Seen list also holds ranges from the run registry. SeenIn and
 * Touching then query Seen for a date range, and Words joins the reasons of the matching entries
 * into one line.
 */
namespace FuturesTester.Statistics.Discovery;

/// <summary>
/// FinalOnly marks a range that still counts for a final check but is dropped when Touching is
/// asked for forward ranges.
/// </summary>
public sealed record DiscoverySeen(DateOnly From, DateOnly To, string Why, bool FinalOnly = false);

public sealed record DiscoverySecondary(string Key, string Spec,
                                        Func<IReadOnlyDictionary<string, string>, bool>? When = null);

public sealed record DiscoveryPlan(string Strategy,
                                   IReadOnlyList<(string Key, string Spec)> Core,
                                   IReadOnlyList<DiscoverySecondary> Secondary,
                                   string? RiskKey,
                                   string? SlippageKey,
                                   IReadOnlyList<decimal> RiskLadder,
                                   IReadOnlyCollection<string>? Fractional = null,
                                   IReadOnlyList<DiscoverySeen>? Seen = null)
{
    /// <summary>
    /// For passes this same array instance as RiskLadder to every plan it builds.
    /// </summary>
    public static readonly decimal[] DefaultLadder = [50, 100, 150, 200, 300, 400, 500, 750, 1000];

    /// <summary>Общий отрезок прошлых проверок, задевающих диапазон, обрезанный по его границам; null — таких проверок нет</summary>
    public (DateOnly From, DateOnly To)? SeenIn(DateOnly from, DateOnly to, bool forward = false)
    {
        // Overlap is inclusive at both ends. Each touching span is clipped to [from, to], and the
        // result runs from the earliest clipped start to the latest clipped end, so gaps between
        // spans are covered too. For Jan 1–Mar 31 with spans Dec 1–Jan 15 and Mar 1–Apr 30, the
        // result is Jan 1–Mar 31.
        var spans = Touching(from, to, forward).ToArray();
        return spans.Length == 0 ? null
            : (spans.Min(s => s.From < from ? from : s.From), spans.Max(s => s.To > to ? to : s.To));
    }

    /// <summary>Проверки, пересекающие диапазон; при forward — без тех, что годятся только для финала.</summary>
    public IEnumerable<DiscoverySeen> Touching(DateOnly from, DateOnly to, bool forward = false) =>
        (Seen ?? []).Where(s => s.From <= to && s.To >= from && (!forward || !s.FinalOnly));

    public const string PriorWhy = "подбор и форвард прошлой проверки";
    public const string TriedWhy = "подбор и бэктесты в журнале прогонов";

    public static string Words(IEnumerable<DiscoverySeen> seen)
    {
        var distinct = seen.Select(x => x.Why).Distinct().ToList();
        // Reasons outside both prefix groups are kept once each, in first-seen order.
        var reasons = distinct.Where(w => !w.StartsWith(PriorWhy, StringComparison.Ordinal) &&
                                          !w.StartsWith(TriedWhy, StringComparison.Ordinal)).ToList();
        foreach (var (prefix, text) in new[] { (PriorWhy, "подбор и форвард прошлых проверок"), (TriedWhy, TriedWhy) })
        {
            var group = distinct.Where(w => w.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            // A group with one reason keeps it verbatim. A group with two or more becomes the
            // group text with a count, so three distinct TriedWhy reasons give TriedWhy followed
            // by (3).
            if (group.Count == 1) reasons.Add(group[0]);
            else if (group.Count > 1) reasons.Add($"{text} ({group.Count})");
        }
        return string.Join("; ", reasons);
    }

    /// <summary>Дополняет план днями, уже открывавшимися в журнале прогонов или прошедшими бэктест</summary>
    public DiscoveryPlan WithViewed(RunRegistry registry, string root, DateTime beforeUtc,
                                    string? exceptCode = null)
    {
        // Copies the existing list so the current plan stays unchanged; the result is a new record
        // made with with.
        var seen = new List<DiscoverySeen>(Seen ?? []);
        seen.AddRange(registry.Viewed(Strategy, root, beforeUtc, exceptCode)
            .Select(v => new DiscoverySeen(v.From, v.To, $"журнал прогонов{On(v.Roots, root)}: первое открытие {v.At.ToLocalTime():dd.MM.yyyy}")));
        // Tried ranges carry the TriedWhy prefix so Words can group them, and FinalOnly so forward
        // queries ignore them.
        seen.AddRange(registry.Tried(Strategy, root, beforeUtc, exceptCode)
            .Select(v => new DiscoverySeen(v.From, v.To, $"{TriedWhy}{On(v.Roots, root)}: первый {v.At.ToLocalTime():dd.MM.yyyy}", FinalOnly: true)));
        return this with { Seen = [.. seen] };
    }

    /// <summary>
    /// Names the roots only when they differ from the requested root.
    /// </summary>
    public static string On(string roots, string root) => roots == root ? "" : " на " + roots;

    /// <summary>
    /// Only NewsFade and BoxTrap are known, and any other name throws ArgumentException. BoxTrap
    /// has no slippage key and no fractional keys, while NewsFade marks run_atr as fractional.
    /// </summary>
    public static DiscoveryPlan For(string strategy) => strategy switch
    {
        "NewsFade" =>
            new DiscoveryPlan(strategy,
                              [("run_atr","1:5:1"),("lead_minutes","10:0:2")],
                              [new("exit_minutes", "5:60:5"),
                               new("window_minutes","60:240:60"),
                               new("require_level", "true|false"),
                               new("stop","None|Level")],
                              "risk_dollars", "slippage_ticks", DefaultLadder, ["run_atr"]),

        "BoxTrap" =>
            new DiscoveryPlan(strategy,
                              [("tf","5|15|60"),
                               ("entry","Confirm|Edge|Middle"),
                               ("target","Edge|Middle|Level|MedianDay|Vwap|R")],
                              [new("stop", "Extreme|Atr"),
                               new("sides", "Both|Up|Down"),
                               new("min_rr", "0:3:0.5")],
                              "risk_dollars", null, DefaultLadder),

        _ => throw new ArgumentException($"Для стратегии «{strategy}» нет плана исследования")
    };
}
