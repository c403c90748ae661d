namespace FuturesTester.Web.Research;


/// <summary>
/// Держатель VP-1: день относится к одной из трёх групп и ему назначается вариант схемы из
/// этой группы — либо заданный заранее, либо выбранный скользящим окном.
/// </summary>
public static class VpMix
{
    public static readonly string[] Types = ["inside", "above", "below"];

    /// <summary>
    /// Scenario A means inside days; B1, B2, B3 and D1 mean above days; every other scenario,
    /// including ones added later, counts as below.
    /// </summary>
    public static string TypeOf(VpScenario s) => s switch
    {
        VpScenario.A => "inside",
        VpScenario.B1 or VpScenario.B2 or VpScenario.B3 or VpScenario.D1 => "above",
        _ => "below",
    };

    /// <summary>Ключ варианта вида «сценарий-стоп-сокращение»; неизвестный ключ — null.</summary>
    public static VpScenarioOptions? Parse(string? key, DateOnly? from = null)
    {
        var parts = (key ?? "").Trim().Split('-');
        if (parts.Length != 3 || !Enum.TryParse(parts[0], out VpScenario s) ||
            !Enum.TryParse(parts[1], out VpStopRule stop) || !Enum.TryParse(parts[2], out VpReduce reduce))
            return null;
        // Only the three key parts come from the text; every other option gets a fixed default, so
        // the result is accepted only when one of All(from) has the same key.
        var wanted = new VpScenarioOptions(s, stop, reduce, 0.5, 5d,
            VpSessions.America, 1, from, VpProtect.None, VpLevelSource.Day, false);
        return VpScenarioOptions.All(from).Any(x => x.Key == wanted.Key) ? wanted : null;
    }

    /// <summary>Разбирает назначения трёх групп; пустое и «none» — группа без сделок.</summary>
    public static Dictionary<string, VpScenarioOptions?> Choose(string? inside, string? above, string? below, DateOnly? from = null)
    {
        var result = new Dictionary<string, VpScenarioOptions?>();
        // Exactly three groups are always returned, one key per group, and null means the group
        // does not trade.
        foreach (var (type, key) in new[] { ("inside", inside), ("above", above), ("below", below) })
        {
            if (string.IsNullOrWhiteSpace(key) || key == "none") result[type] = null;
            else
            {
                var v = Parse(key, from) ?? throw new ArgumentException($"Нет варианта «{key}»");
                // A variant can be assigned only to the group that its scenario trades.
                if (TypeOf(v.Scenario) != type) throw new ArgumentException($"«{key}» торгует не в днях «{type}»");
                result[type] = v;
            }
        }
        return result;
    }

    /// <summary>Сделки назначенных схем, в порядке входа.</summary>
    public static List<VpMixTrade> Trades(IReadOnlyDictionary<string, VpScenarioOptions?> chosen, Func<string, IReadOnlyList<VpTrade>> tradesOf) =>
        chosen.Values.OfType<VpScenarioOptions>()
            .SelectMany(v => tradesOf(v.Key).Select(t => VpMixTrade.Of(v.Key, t)))
            .OrderBy(t => t.EntryMs).ToList();

    /// <summary>
    /// Скользящее окно: на каждый месяц в каждой группе берёт вариант с наибольшей суммой R за
    /// <paramref name="window"/> предыдущих месяцев, если в окне у него не меньше
    /// <paramref name="minTrades"/> сделок; при равной положительной сумме — вариант с меньшим ключом.
    /// </summary>
    public static (List<VpMixTrade> Trades, List<VpMixMonth> Months) Rolling(
        IReadOnlyList<VpScenarioOptions> variants, Func<string, IReadOnlyList<VpTrade>> tradesOf,
        DateOnly from, DateOnly to, int window, int minTrades = 5)
    {
        var months = new List<DateOnly>();
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1)) months.Add(m);
        var trades = variants.ToDictionary(v => v.Key, v => tradesOf(v.Key));
        var all = new List<VpMixTrade>();
        var monthRows = new List<VpMixMonth>();
        // The first window months serve only as history, so no trades are picked for them.
        for (int i = window; i < months.Count; i++)
        {
            var start = months[i - window]; var month = months[i]; var next = month.AddMonths(1);
            var chosen = new Dictionary<string, string?>(); var got = new List<VpMixTrade>();
            foreach (var type in Types)
            {
                // bestR begins at 0, so a variant is chosen only when its window sum is above
                // zero; if none is, the group sits out that month.
                string? best = null; double bestR = 0;
                foreach (var v in variants.Where(v => TypeOf(v.Scenario) == type))
                {
                    // The window covers the window months before the current one and never
                    // includes the current month itself.
                    var w = trades[v.Key].Where(t => t.Date >= start && t.Date < month).ToList();
                    if (w.Count < minTrades) continue;
                    var r = w.Sum(t => t.R);
                    // On a tie, the ordinally smaller key wins, and only for a positive sum.
                    if (r > bestR || (r == bestR && best is not null && string.CompareOrdinal(v.Key, best) < 0 && r > 0)) { bestR = r; best = v.Key; }
                }
                chosen[type] = best;
                if (best is not null) got.AddRange(trades[best].Where(t => t.Date >= month && t.Date < next).Select(t => VpMixTrade.Of(best, t)));
            }
            got.Sort((a, b) => a.EntryMs.CompareTo(b.EntryMs));
            all.AddRange(got);
            // chosen records null for groups that did not trade that month.
            monthRows.Add(new VpMixMonth(month.ToString("yyyy-MM"), got.Count, Math.Round(got.Sum(t => t.R), 3), Math.Round(got.Sum(t => t.NetDollars), 2), chosen));
        }
        return (all, monthRows);
    }

    /// <summary>Помесячная разбивка по дате сделки.</summary>
    public static List<VpMixMonth> Months(IEnumerable<VpMixTrade> trades) =>
        trades.GroupBy(t => t.Date.ToString("yyyy-MM")).OrderBy(g => g.Key)
            .Select(g => new VpMixMonth(g.Key, g.Count(), Math.Round(g.Sum(t => t.R), 3), Math.Round(g.Sum(t => t.NetDollars), 2), null)).ToList();

    /// <summary>Свод набора сделок: число, доля прибыльных, средний и суммарный R, итог в долларах.</summary>
    public static VpMixTotals Totals(IReadOnlyCollection<VpMixTrade> t) => new(
        t.Count,
        t.Count == 0 ? null : Math.Round(1.0 * t.Count(x => x.NetDollars > 0) / t.Count, 4),
        t.Count == 0 ? null : Math.Round(t.Average(x => x.R), 4),
        Math.Round(t.Sum(x => x.R), 3),
        Math.Round(t.Sum(x => x.NetDollars), 2));
}
