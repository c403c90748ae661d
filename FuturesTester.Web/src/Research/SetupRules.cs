/*
 * Searches, for one setup, for threshold rules over market-context features whose picked entries
 * beat chance on the training part of history. Search builds features per place and side, takes
 * thresholds from winning training trades, and ranks single conditions, pairs and beam-extended
 * triples by t-statistic. Conditions are bit masks over positions in the back or forward row
 * arrays, and a rule trades only the first marked row of each day. The best t is compared with a
 * bar from day-block permutations of the same outcomes, and kept rules are re-measured on the
 * forward part and by quarter.
 */
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

// Поиск правил для одного сетапа: пороги условий берутся из выигрышных сделок (20/80 квантили),
// перебираются одиночные условия, пары и тройки; проверка — на проверочной части истории.
public static class SetupRules
{
    /// <summary>
    /// Returns the numeric values in the order of Numbers and the categories in the order of
    /// Categories. Directional values are turned to the side, so for both buy (1) and sell (-1)
    /// larger means in favour of the trade; missing inputs become NaN.
    /// </summary>
    public static (double[] X, string[] C) Features(LabMarketContext m, int side)
    {
        static double N(double? v) => v ?? double.NaN;
        // flow — перекос потока крупных сделок на нашу сторону.
        var b = m.BigTrades;
        // Example: BuyVolume 300 and SellVolume 100 give 0.5 for a buy and -0.5 for a sell; no big
        // trades or zero total volume gives NaN.
        var flow = b is { BuyVolume: var bv, SellVolume: var sv } && bv + sv > 0
            ? (double)(bv - sv) / (bv + sv) * side : double.NaN;
        // Slot gives 930 for 09:30 New York time and 1439 for 17:59. range_pos is p for a buy and
        // 1-p for a sell, so 0.3 becomes 0.7. The level below enters negated, so each level column
        // has the same sign convention on both sides.
        var xs = new[]
        {
            Slot(m),
            N(m.AtrM5),
            m.AtrM5 is > 0 and var a5 && m.AtrH1 is { } ah ? ah / a5 : double.NaN,
            N(m.Move15) * side,
            N(m.Move60) * side,
            m.DayRangePos is { } p ? side > 0 ? p : 1 - p : double.NaN,
            side > 0 ? N(m.LevelAbove) : -N(m.LevelBelow),
            side > 0 ? -N(m.LevelBelow) : N(m.LevelAbove),
            N(m.Vwap) * side, N(m.MedianDay) * side, N(m.Poc) * side,
            flow,
        };
        // value_area: внутри — как есть, снаружи — впереди или позади по нашей стороне.
        var vaRel = m.ValueArea is null or "inside" ? m.ValueArea ?? "" : m.ValueArea == "above" == side < 0 ? "ahead" : "behind";
        // "above" gives "behind" for a buy and "ahead" for a sell, and any other value outside
        // "inside" gives the reverse; null gives an empty category.
        return (xs, new[] { m.Session, vaRel });
    }

    // Минуты с 18:00 по Нью-Йорку.
    public static int Slot(LabMarketContext m) => ((m.HourNy * 60 + m.MinuteNy - 18 * 60) % 1440 + 1440) % 1440;

    // Условие и его маска по строкам обучения.
    private sealed record Cond(SetupRuleCondition Rule, ulong[] Mask);

    public static SetupRulesResult Search(IReadOnlyList<ScanPlace> places, IReadOnlyList<double> scales, IReadOnlyList<SetupExample> examples,
        SetupRulesOptions options, HistoryParts? parts = null)
    {
        // Without explicit parts, the back, forward and final ranges come from the dates of all
        // places.
        parts ??= Split(places);
        // Only examples up to BackTo count toward Needed; later ones are only reported.
        var training = examples.Where(e => e.TradingDate <= parts.BackTo).ToList();
        var later = examples.Count - training.Count;
        if (training.Count < options.Needed)
            return NotEnough(training.Count, options.Needed, later, parts.BackTo);

        var ranges = new[]
        {
            $"{parts.BackFrom:dd.MM.yyyy}–{parts.BackTo:dd.MM.yyyy}",
            $"{parts.ForwardFrom:dd.MM.yyyy}–{parts.ForwardTo:dd.MM.yyyy}",
            $"{parts.FinalFrom:dd.MM.yyyy}–{parts.FinalTo:dd.MM.yyyy} (закрыт)",
        };
        var traded = examples.Select(e => e.TradingDate).ToHashSet();
        // Maps a place's Index to its position in places; a duplicate Index makes ToDictionary
        // throw.
        var byIndex = places.Select((p, k) => (p.Index, k)).ToDictionary(x => x.Index, x => x.k);

        // A side is searched only with at least a third of training examples: of 30, 10 buys
        // qualify (30 >= 30), 9 sells do not (27 < 30).
        var sides = new[] { 1, -1 }.Where(s => training.Count(e => e.Side == s) * 3 >= training.Count).ToArray();
        var baselines = new List<SetupBaseline>();
        var all = new List<SetupRule>();
        var tried = 0;
        // One slot per permutation, holding the highest top t seen for that permutation across
        // every side and scale.
        var best = new double[options.Permutations];
        Array.Fill(best, double.NegativeInfinity);

        // Both row sets skip dates that have a setup example and keep the order of places, so
        // DayStarts needs rows of one date to be contiguous.
        var back = Enumerable.Range(0, places.Count)
            .Where(k => places[k].TradingDate <= parts.BackTo && !traded.Contains(places[k].TradingDate)).ToArray();
        var forward = Enumerable.Range(0, places.Count)
            .Where(k => places[k].TradingDate >= parts.ForwardFrom && places[k].TradingDate <= parts.ForwardTo && !traded.Contains(places[k].TradingDate)).ToArray();
        var unknown = back.Concat(forward).Count(k => places[k].Unknown);
        var starts = DayStarts(back, places);                           // где каждый день начинается в back
        var fwdStarts = DayStarts(forward, places);
        var dayOf = new int[back.Length];                               // день каждого элемента back
        for (var d = 0; d + 1 < starts.Length; d++)
            for (var i = starts[d]; i < starts[d + 1]; i++) dayOf[i] = d;
        // Built once, so every side and scale is shuffled with the same day mapping.
        var movesBack = BlockMoves(starts.Length - 1, options, back, places, dayOf);

        foreach (var side in sides)
        {
        // Indexed by place position, so the positions in back and forward index feats directly.
        var feats = places.Select(p => Features(p.Market, side)).ToArray();
        var winners = training.Where(e => e.Side == side && e.R > 0 && byIndex.ContainsKey(e.Index))
            .Select(e => feats[byIndex[e.Index]]).ToArray();

        // Fewer than 8 winners skips the side entirely, with no baselines or rules.
        if (winners.Length >= 8)
        {
            var conds = Conditions(winners, back, feats);
            var yOf = (int[] rows, int scale) => rows.Select(k => (side > 0 ? places[k].BuyR : places[k].SellR)[scale]).ToArray();
            for (var s = 0; s < scales.Count; s++)
            {
                var y = yOf(back, s);
                // Marks back rows that have an outcome at this scale; only these rows can be
                // picked.
                var bits = new ulong[(back.Length + 63) / 64];
                // C# masks a ulong shift count to its low six bits, so 1UL << i sets bit i % 64 of
                // word i >> 6. The same holds for the forward mask below.
                for (var i = 0; i < back.Length; i++) if (!double.IsNaN(y[i])) bits[i >> 6] |= 1UL << i;
                // The baseline trades the first eligible row of each day with no condition.
                var first = Firsts(bits, starts, back.Length);
                var fwdY = yOf(forward, s);
                var fwdBits = new ulong[(forward.Length + 63) / 64];
                for (var i = 0; i < forward.Length; i++) if (!double.IsNaN(fwdY[i])) fwdBits[i >> 6] |= 1UL << i;
                var fwdBase = PartStats.Of(Firsts(fwdBits, fwdStarts, forward.Length).Select(j => fwdY[j]).ToList());
                baselines.Add(new SetupBaseline(side > 0 ? "buy" : "sell", scales[s],
                    PartStats.Of(first.Select(j => y[j]).ToList()), fwdBase));
                // Caches the masks and picks of single conditions, pairs and triples for this side
                // and scale, so the permutation reruns only recompute t.
                var space = new Space(conds, bits, starts, back.Length);
                var ranked = Rank(space, y, options);
                tried += space.Tried;
                // Each row takes the outcome of the row with the same slot in its shuffled day, or
                // NaN when there is none. Picks stay fixed, so conditions keep their features but
                // lose their link to outcomes.
                for (var b = 0; b < movesBack.Count; b++)
                {
                    var ym = new double[y.Length];
                    for (var i = 0; i < y.Length; i++) ym[i] = movesBack[b][i] < 0 ? double.NaN : y[movesBack[b][i]];
                    var moved = Rank(space, ym, options);
                    if (moved.Count > 0) best[b] = Math.Max(best[b], moved[0].T);
                }
                // A kept rule is re-applied to the forward rows by ANDing its condition masks with
                // the forward eligibility.
                foreach (var (rule, _, picks) in ranked.Take(options.Keep))
                {
                    var fwdMask = (ulong[])fwdBits.Clone();
                    foreach (var c in rule)
                        And(fwdMask, Mask(c.Rule, forward, feats));
                    var forwardStats = PartStats.Of(Firsts(fwdMask, fwdStarts, forward.Length).Select(j => fwdY[j]).ToList());
                    var (quartersUp, quarters) = Quarters(picks, y, dayOf, options);
                    // Forward holds only with enough trades, a positive mean and a mean above the
                    // forward baseline; a null baseline mean counts as 0.
                    var holdsForward = forwardStats.Trades >= options.MinForwardTrades && forwardStats.MeanR > 0 && forwardStats.MeanR > (fwdBase.MeanR ?? 0);
                    // Quarters are stable when enough qualify and at least two thirds are up: 4 of
                    // 6 gives 12 >= 12.
                    all.Add(new SetupRule(side > 0 ? "buy" : "sell", scales[s], rule.Select(c => c.Rule).ToArray(),
                        PartStats.Of(picks.Select(j => y[j]).ToList()), forwardStats, false, holdsForward,
                        quarters >= options.MinQuarters && 3 * quartersUp >= 2 * quarters, quartersUp, quarters));
                }
            }
        }
        }   // foreach (side)

        // The bar is the 95th percentile of the permutation maxima: with 200 it is the 190th
        // smallest, with 10 the largest. Without any finite value it stays null and no rule beats
        // chance.
        var bar = best.Where(double.IsFinite).OrderBy(x => x).ToArray() is { Length: > 0 } sorted
            ? Math.Round(sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(0.95 * sorted.Length) - 1)], 3) : (double?)null;
        // BeatsChance compares the training-period t with a bar built from training-period
        // permutations.
        var hits = all.Select(r => r with { BeatsChance = bar is { } c && r.Backtest.TStat > c })
            .OrderByDescending(r => r.Passed).ThenByDescending(r => r.Backtest.TStat).Take(options.Keep).ToArray();

        var gate = sides.Length == 0 ? "Ни на одной стороне нет трети сделок."
            : all.Count == 0 ? "Прибыльных сделок меньше 8 на каждой стороне: не из чего брать пороги." : null;
        return new SetupRulesResult(training.Count, options.Needed, true, sides.Select(s => s > 0 ? "buy" : "sell").ToArray(), tried,
            bar, baselines, hits, ranges, gate, later, unknown, parts.BackTo.ToString("dd.MM.yyyy"));
    }

    /// <summary>
    /// Example: 12 of 30 examples reports 18 more needed, and later examples are added as a second
    /// sentence.
    /// </summary>
    public static SetupRulesResult NotEnough(int examples, int needed, int later = 0, DateOnly? learnTo = null) =>
        new(examples, needed, false, [], 0, null, [], [], [], (learnTo is { } day
                ? $"Сделок сетапа до {day:dd.MM.yyyy}: {examples} из {needed} — нужно ещё {needed - examples}."
                : $"Сделок сетапа {examples} из {needed}: для поиска правил нужно ещё {needed - examples}.") +
            (later > 0 ? $" Ещё {later} — позже этой даты: они в проверочной части истории и правило не учат." : ""),
            later, 0, learnTo?.ToString("dd.MM.yyyy"));

    public static HistoryParts Split(IReadOnlyList<ScanPlace> places) =>
        HistoryParts.Of(places.Select(p => p.TradingDate));

    // Перестановки блоков дней: для каждой строки — строка того же слота в переставленном дне или -1.
    private static List<int[]> BlockMoves(int dayCount, SetupRulesOptions options, int[] back, IReadOnlyList<ScanPlace> places, int[] dayOf)
    {
        // Finds a back position by day and slot; if a day repeats a slot, the last row wins.
        var at = new Dictionary<(int Day, int Slot), int>();
        for (var i = 0; i < back.Length; i++)
            at[(dayOf[i], Slot(places[back[i]].Market))] = i;
        // Counts blocks, rounding up: 23 days in blocks of 5 give 5 blocks, the last holding 3
        // days.
        var blocks = (dayCount + options.BlockDays - 1) / options.BlockDays;
        // A fixed seed makes the permutations, and so the bar, repeat for the same inputs.
        var random = new Random(options.Seed);
        var moves = new List<int[]>(options.Permutations);
        for (var p = 0; p < options.Permutations; p++)
        {
            var order = Enumerable.Range(0, blocks).ToArray();
            // Fisher–Yates shuffle of the block order.
            for (var i = order.Length - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            var move = new int[back.Length];
            for (var i = 0; i < back.Length; i++)
            {
                var day = dayOf[i];
                // With blocks of 5, day 7 sits at offset 2 of block 1; if block 1 moves to place
                // 3, the target is day 17. Targets past the last day, from a short last block, get
                // -1.
                var target = order[day / options.BlockDays] * options.BlockDays + day % options.BlockDays;
                move[i] = target < dayCount && at.TryGetValue((target, Slot(places[back[i]].Market)), out var to) ? to : -1;
            }
            moves.Add(move);
        }
        return moves;
    }

    // имена столбцов Features: числовые и категории
    public static readonly string[] Numbers =
        ["time", "atr_m5", "atr_h1_m5", "move15", "move60", "range_pos", "level_ahead", "level_behind",
         "vwap_ahead", "median_ahead", "poc_ahead", "flow"];
    public static readonly string[] Categories = ["session", "value_area"];

    private static (int QuartersUp, int Quarters) Quarters(List<int> picks, double[] y, int[] dayOf, SetupRulesOptions options)
    {
        // Quarters are runs of QuarterDays back days counted by day ordinal, not by calendar;
        // picks without an outcome are left out.
        var groups = picks.Where(j => !double.IsNaN(y[j])).GroupBy(j => dayOf[j] / options.QuarterDays);
        var quartersUp = 0;
        var quarters = 0;
        foreach (var g in groups)
        {
            var quarterR = g.Select(j => y[j]).ToList();
            // A quarter with too few trades neither counts nor votes.
            if (quarterR.Count < options.MinQuarterTrades) continue;
            quarters++;
            if (quarterR.Average() > 0) quartersUp++;
        }
        return (quartersUp, quarters);
    }

    private static List<Cond> Conditions(
        (double[] X, string[] C)[] winners, int[] rows, (double[] X, string[] C)[] feats)
    {
        var conds = new List<Cond>();
        void add(SetupRuleCondition c)
        {
            var mask = Mask(c, rows, feats);
            var marked = mask.Sum(w => System.Numerics.BitOperations.PopCount(w));
            // A condition must mark more than 2% and under 98% of rows: with 1000 rows, from 21 to
            // 979.
            if (marked > rows.Length * 0.02 && marked < rows.Length * 0.98) conds.Add(new Cond(c, mask));
        }

        for (var k = 0; k < Numbers.Length; k++)
        {
            // The column index k must match the order of Numbers and of the Features vector.
            var values = winners.Select(w => w.X[k]).Where(double.IsFinite).OrderBy(x => x).ToArray();
            if (values.Length < 8) continue;
            // Thresholds are rounded before the mask is built, so the mask matches the stored
            // rule.
            add(new(Numbers[k], ">=", Math.Round(Quantile(values, 0.2), 3), null));
            add(new(Numbers[k], "<=", Math.Round(Quantile(values, 0.8), 3), null));
        }
        for (var k = 0; k < Categories.Length; k++)
        {
            // Takes the most frequent winner category; on a tie, the group met first.
            var common = winners.GroupBy(w => w.C[k]).OrderByDescending(g => g.Count()).First();
            // An empty category or one held by under 60% of winners adds no condition.
            if (common.Key != "" && common.Count() >= winners.Length * 0.6)
                add(new(Categories[k], "=", 0, common.Key));
        }
        return conds;
    }

    /// <summary>Насколько цена <paramref name="price"/> (тики) далека от закрытия места — в ATR(M5), по модулю;
    /// без ATR — NaN.</summary>
    internal static double Devs(ScanPlace p, int side, int price) => Math.Abs(p.OffsetAtr(side, price));

    /// <summary>
    /// Linear interpolation on an ascending, non-empty array: with 10 values and q = 0.2, pos is
    /// 1.8, giving sorted[1] plus 0.8 of the gap to sorted[2].
    /// </summary>
    internal static double Quantile(double[] sorted, double q)
    {
        var pos = q * (sorted.Length - 1);
        var lo = (int)Math.Floor(pos);
        return sorted[lo] + (sorted[(int)Math.Ceiling(pos)] - sorted[lo]) * (pos - lo);
    }

    internal static ulong[] Mask(SetupRuleCondition c, int[] rows, (double[] X, string[] C)[] feats) =>
        FeatureNames.Default.Mask(c, rows, feats);
    /// <summary>
    /// ANDs in place; other must be at least as long as into.
    /// </summary>
    internal static void And(ulong[] into, ulong[] other)
    {
        for (var k = 0; k < into.Length; k++) into[k] &= other[k];
    }

    // Границы дней строк: строка начинает день, если это первая или у неё другая дата.
    internal static int[] DayStarts(int[] rows, IReadOnlyList<ScanPlace> places)
    {
        // Example: dates A, A, B give [0, 2, 3]; the final entry closes the last day, and empty
        // rows give [0].
        var starts = new List<int>();
        for (var i = 0; i < rows.Length; i++)
            if (i == 0 || places[rows[i]].TradingDate != places[rows[i - 1]].TradingDate) starts.Add(i);
        starts.Add(rows.Length);
        return [.. starts];
    }

    // первая отмеченная в маске строка каждого дня
    internal static List<int> Firsts(ulong[] mask, int[] dayStarts, int count)
    {
        var first = new List<int>();
        for (var d = 0; d + 1 < dayStarts.Length; d++)
        {
            var from = dayStarts[d];
            var to = dayStarts[d + 1] - 1;
            if (to < from) continue;
            // Scans the words covering the day and keeps only its bits, stopping at the first set
            // bit.
            for (var w = from >> 6; w <= to >> 6; w++)
            {
                var bits = mask[w];
                if (w == from >> 6) bits &= ulong.MaxValue << (from & 63);
                // A day ending at bit 63 keeps the whole word; shifting 1UL by 64 would wrap to a
                // shift of 0 and clear it.
                if (w == to >> 6 && (to & 63) < 63) bits &= (1UL << ((to & 63) + 1)) - 1;
                if (bits != 0)
                {
                    first.Add((w << 6) + System.Numerics.BitOperations.TrailingZeroCount(bits));
                    break;
                }
            }
        }
        return first;
    }

    /// <summary>
    /// One-sample t of the mean against zero, with NaN outcomes skipped. Example: 1, -0.5 and 2
    /// give mean 0.833, sample variance 1.583 and t about 1.15.
    /// </summary>
    internal static double T(List<int> picks, double[] y, int minTrades)
    {
        var n = 0; var mean = 0.0;
        foreach (var j in picks) if (!double.IsNaN(y[j])) { n++; mean += y[j]; }
        if (n < minTrades) return double.NegativeInfinity;
        mean /= n;
        var v = 0.0;
        foreach (var j in picks) if (!double.IsNaN(y[j])) v += (y[j] - mean) * (y[j] - mean);
        v /= n - 1;
        // Near-zero spread, or a single trade whose variance is NaN, yields negative infinity so
        // the rule is never ranked.
        return v > 1e-12 ? mean / Math.Sqrt(v / n) : double.NegativeInfinity;
    }

    /// <summary>
    /// Holds one side and scale's conditions and eligibility and caches picks, so repeated rankings
    /// with different outcomes reuse the masks.
    /// </summary>
    private sealed class Space
    {
        public readonly List<Cond> Conds;
        public readonly ulong[] Eligible;
        public readonly int[] Days;
        public readonly int Count;
        public readonly List<(int[] Key, Cond[] Rule, List<int> Picks)> Base = [];
        public readonly Dictionary<string, (Cond[] Rule, List<int> Picks)> Triples = new();
        public int Tried => Base.Count + _triedTriples.Count;

        private readonly HashSet<string> _triedTriples = [];
        private bool _first = true;

        public Space(List<Cond> conds, ulong[] eligible, int[] days, int count)
        {
            Conds = conds;
            Eligible = eligible;
            Days = days;
            Count = count;
            // Pairs skip two conditions with the same feature and operator; a ">=" and "<=" on one
            // feature still pair into a band.
            for (var i = 0; i < conds.Count; i++)
            {
                Base.Add(([i], [conds[i]], Picks([conds[i]])));
                for (var j = i + 1; j < conds.Count; j++)
                    if (conds[i].Rule.Feature != conds[j].Rule.Feature || conds[i].Rule.Op != conds[j].Rule.Op)
                        Base.Add(([i, j], [conds[i], conds[j]], Picks([conds[i], conds[j]])));
            }
        }

        public List<int> Picks(Cond[] rule)
        {
            var mask = (ulong[])Eligible.Clone();
            foreach (var c in rule)
                SetupRules.And(mask, c.Mask);
            return SetupRules.Firsts(mask, Days, Count);
        }

        public (Cond[] Rule, List<int> Picks) Triple(int[] key)
        {
            var keyString = string.Join(",", key);
            // Only triples requested before Done enter Tried, so permutation reruns do not inflate
            // the count.
            if (_first) _triedTriples.Add(keyString);
            if (!Triples.TryGetValue(keyString, out var triple))
            {
                var rule = key.Select(i => Conds[i]).ToArray();
                Triples[keyString] = triple = (rule, Picks(rule));
            }
            return triple;
        }

        public void Done() => _first = false;
    }

    // Одиночные условия и пары, затем к лучшим парам добавляется третье условие.
    private static List<(Cond[] Rule, double T, List<int> Picks)> Rank(Space space, double[] y, SetupRulesOptions options)
    {
        // Keeps every single and pair with a finite t, then extends the best Beam pairs by each
        // other condition.
        var all = space.Base.Select(b => (b.Rule, T: T(b.Picks, y, options.MinTrades), b.Picks, Pair: b.Key)).ToList();
        var tried = new HashSet<string>();
        var keep = all.Where(r => double.IsFinite(r.T)).Select(r => (r.Rule, r.T, r.Picks)).ToList();
        foreach (var (_, _, _, key) in all.Where(r => r.Pair.Length == 2 && double.IsFinite(r.T)).OrderByDescending(r => r.T).Take(options.Beam))
            for (var add = 0; add < space.Conds.Count; add++)
            {
                if (key.Contains(add)) continue;
                // Sorting the key makes each triple one cache entry however it was reached; tried
                // skips repeats within this call.
                var k = key.Append(add).OrderBy(x => x).ToArray();
                if (!tried.Add(string.Join(",", k))) continue;
                var (rule, picks) = space.Triple(k);
                var t = T(picks, y, options.MinTrades);
                if (double.IsFinite(t)) keep.Add((rule, t, picks));
            }
        // After the first call on this space, later calls from permutation reruns stop recording
        // tried triples.
        space.Done();
        return [.. keep.OrderByDescending(r => r.T)];
    }
}
