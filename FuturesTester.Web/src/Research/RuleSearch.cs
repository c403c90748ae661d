/*
 * Searches for rules of up to three conditions on trap features whose mean outcome has a high
 * t-value, and sets a bar for them with a permutation test. Run splits the backtest rows by date
 * into an earlier search part and a later check part. It then builds groups per Tf and side, each
 * with candidate conditions stored as bitmasks over the group's rows. Search and T read those
 * masks, where bit i of word i >> 6 stands for the group's i-th row. The permutation runs set the
 * critical value; a final run on the real outcomes picks the rules, and RuleStats measures them on
 * the search, check and optional other rows.
 */
namespace FuturesTester.Web.Research;

using FuturesTester.Statistics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

/// <summary>
/// Sucht regelbasierte Kompositsignale (bis zu drei univariate Bedingungen) auf dem Backtest.
/// Als "tragfest" gilt eine Regel erst, wenn ihr T-Wert das 95-%-Quantil der besten T-Werte
/// ueber alle Permutationen erreicht; permutiert werden die Ergebnisse innerhalb gleicher
/// Kombination aus Tf und Side. Der hintere Teil des Backtests dient als Pruefstrecke.
/// </summary>
public static class RuleSearch
{
    /// <summary>
    /// The index of each name is the target index t used throughout, and Outcome maps it as 0 to
    /// REdge, 1 to R1, 2 to R2 and 3 to R3.
    /// </summary>
    public static readonly string[] Targets = ["edge", "1R", "2R", "3R"];
    /// <summary>
    /// "both" takes a Tf's rows regardless of side, so each Tf can yield up to three overlapping
    /// groups.
    /// </summary>
    private static readonly string[] Sides = ["up", "down", "both"];

    /// <param name="backtest">Backtest-Zeilen; der vordere Teil dient der Suche, der hintere der Pruefung.</param>
    /// <param name="options">Sucheinstellungen.</param>
    /// <param name="other">Optionale weitere Backtest-Zeilen, nur als Vergleich ausgewertet.</param>
    public static RuleSearchResult Run(IReadOnlyList<TrapRow> backtest, RuleSearchOptions options, IReadOnlyList<TrapRow>? other = null)
    {
        // An empty backtest would otherwise fail later, in the Min and Max calls that size the
        // split.
        if (backtest.Count == 0)
        {
            throw new ArgumentException("No traps to search");
        }
        // && binds tighter than ||, so the other rows are checked only when they are given.
        if (backtest.Any(r => r.Part != "backtest") || other is not null && other.Any(r => r.Part != "backtest"))
        {
            throw new ArgumentException("The rule search reads the backtest only: the forward test stays closed until the rules are chosen (D-052, D-058)");
        }
        // Rows dated strictly before ForwardFrom form the search part and the rest form the check
        // part, so every row lands in exactly one part.
        var split = ForwardSplit.Parse(options.Check)
            .Split(backtest.Min(r => r.TradingDate), backtest.Max(r => r.TradingDate));
        var search = backtest.Where(r => r.TradingDate < split.ForwardFrom).ToArray();
        var check = backtest.Where(r => r.TradingDate >= split.ForwardFrom).ToArray();
        // features and outcomes are indexed by position in search, and outcomes[i][t] is NaN when
        // the trade has no valid result for target t.
        var features = search.Select(TrapFeatures.Of).ToArray();
        var outcomes = search.Select(r => Targets.Select((_, t) => Outcome(r, t)).ToArray()).ToArray();
        var groups = new List<Group>();
        // A group must have at least MinTrades rows, counted before outcome validity; with
        // MinTrades 30, a Tf with 30 up and 25 down rows keeps "up" and "both" (55 rows) and drops
        // "down".
        foreach (var tf in search.Select(r => r.Tf).Distinct().Order())
        {
            foreach (var side in Sides)
            {
                // rows holds indices into search, and a row's position in this array is its bit
                // position in every mask of the group.
                var rows = Enumerable.Range(0, search.Length).Where(i => search[i].Tf == tf && (side == "both" || search[i].Side == side)).ToArray();
                if (rows.Length >= options.MinTrades)
                {
                    groups.Add(new Group
                    {
                        Tf = tf,
                        Side = side,
                        Rows = rows,
                        Conds = Conditions(rows, features, options.MinTrades)
                    });
                }
            }
        }
        // Permutationsbloecke: Ergebnisse werden nur innerhalb gleicher (Tf, Side) gemischt.
        var blocks = Enumerable.Range(0, search.Length).GroupBy(i => (search[i].Tf, search[i].Side))
            .Select(g => g.ToArray()).ToArray();
        // chance[p] receives the largest t-value over all groups under permutation p, or negative
        // infinity when no combination could be scored.
        var chance = new double[options.Permutations];
        Parallel.For(0, options.Permutations, p =>
        {
            // Labels im Gruppenrahmen mischen. Der RNG wird pro Iteration gesaet, so bleibt
            // das Ergebnis unabhaengig von der Ausfuehrungsreihenfolge, auch bei paralleler
            // Ausfuehrung.
            var perm = Enumerable.Range(0, search.Length).ToArray();
            // Each seed depends only on p, so every permutation shuffles the same way on each run,
            // whatever the thread order.
            var rng = new Random(options.Seed + 7919 * (p + 1));
            foreach (var block in blocks)
            {
                // A Fisher–Yates shuffle of a copy; perm[block[i]] = shuffled[i] makes row
                // block[i] take the outcome of row shuffled[i], while features stay in place.
                var shuffled = (int[])block.Clone();
                for (var i = shuffled.Length - 1; i > 0; i--)
                {
                    var j = rng.Next(i + 1);
                    (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
                }
                for (var i = 0; i < block.Length; i++)
                {
                    perm[block[i]] = shuffled[i];
                }
            }
            var best = double.NegativeInfinity;
            foreach (var g in groups)
            {
                // found is null here, so Search only returns the maximum and keeps no candidate
                // lists.
                best = Math.Max(best, Search(g, outcomes, perm, options, null).Best);
            }
            chance[p] = best;
        });
        // Nur endliche Werte gehen in das 95-%-Quantil ein.
        var fin = chance.Where(double.IsFinite).Order().ToArray();
        // The critical value is the ceil(0.95 n)-th smallest maximum: with 1000 finite values it
        // is index 949, and with 10 values it is the largest. With none, positive infinity makes
        // sure no rule can pass.
        var crit = fin.Length == 0 ? double.PositiveInfinity : fin[Math.Max(0, (int)Math.Ceiling(0.95 * fin.Length) - 1)];

        // Endauswahl + Vergleich auf der Forward-Teilstrecke
        var all = Enumerable.Range(0, search.Length).ToArray();
        var others = other is null ? null : other.Select(r => (Row: r, F: TrapFeatures.Of(r))).ToArray();
        var checkSeen = check.Select(r => (Row: r, F: TrapFeatures.Of(r))).ToArray();
        var trainSeen = search.Select((r, i) => (Row: r, F: features[i])).ToArray();
        // looked adds up, over all groups, every scored combination-and-target pair of the real
        // run.
        var looked = 0;
        var rules = new List<FoundRule>();
        var baselines = new List<GroupBaseline>();
        foreach (var g in groups)
        {
            var acc = new List<(int Target, int[] Conds)>();
            looked += Search(g, outcomes, all, options, acc).Variants;
            for (var t = 0; t < Targets.Length; t++)
            {
                var target = Targets[t];
                // SeenStats keeps the rows of this group's Tf and side that meet all the
                // conditions and have a finite outcome for target t; on the check rows it applies
                // the thresholds fixed on the search part.
                RuleStats SeenStats(IEnumerable<(TrapRow Row, TrapFeatures F)> rows, IReadOnlyList<RuleCondition> conds) => RuleStats.Of(
                    rows.Where(x => x.Row.Tf == g.Tf && (g.Side == "both" || x.Row.Side == g.Side) && conds.All(c => c.Holds(x.F)))
                        .Select(x => Outcome(x.Row, t)).Where(double.IsFinite).ToArray());
                // With no conditions this is the group's baseline for the target.
                var alone = SeenStats(trainSeen, []);
                baselines.Add(new GroupBaseline(g.Tf, g.Side, target, alone, SeenStats(checkSeen, [])));
                foreach (var found in acc.Where(f => f.Target == t))
                {
                    // found.Conds are indices into this group's condition list, so the rule is
                    // rebuilt from g.Conds.
                    var condList = found.Conds.Select(i => g.Conds[i].Rule).ToArray();
                    var searchStats = SeenStats(trainSeen, condList);
                    var checkStats = SeenStats(checkSeen, condList);
                    // For each calendar year with at least five matching trades, the mean outcome
                    // is taken; with yearly means 0.2, -0.1 and 0.3 the share of positive years
                    // below is 2/3, and NaN when no year qualifies.
                    var years = trainSeen
                        .Where(x => x.Row.Tf == g.Tf && (g.Side == "both" || x.Row.Side == g.Side) && condList.All(c => c.Holds(x.F)) && double.IsFinite(Outcome(x.Row, t)))
                        .GroupBy(x => x.Row.TradingDate.Year)
                        .Where(y => y.Count() >= 5)
                        .Select(y => y.Average(x => Outcome(x.Row, t)))
                        .ToArray();
                    // A rule clears the bar when its search t-value reaches crit, and holds up
                    // when the check part has at least MinCheckTrades trades with a positive mean
                    // R.
                    rules.Add(new FoundRule(g.Tf, g.Side, target, condList, searchStats, checkStats, alone, others is null ? null : SeenStats(others, condList),
                        years.Length == 0 ? double.NaN : years.Count(y => y > 0) / (double)years.Length, searchStats.TStat >= crit, checkStats.Trades >= options.MinCheckTrades && checkStats.MeanR > 0));
                }
            }
        }
        rules.Sort((a, b) => b.Search.TStat.CompareTo(a.Search.TStat));
        return new RuleSearchResult(looked, crit, chance, split, rules, baselines);
    }

    /// <summary>
    /// Returns NaN when the outcome is invalid or the chosen value is missing, so callers filter
    /// with double.IsFinite; any target index above 2 reads R3.
    /// </summary>
    public static double Outcome(TrapRow r, int target)
    {
        var o = r.Outcome;
        if (!o.Valid)
        {
            return double.NaN;
        }
        double? value = target switch { 0 => o.REdge, 1 => o.R1, 2 => o.R2, _ => o.R3 };
        return value ?? double.NaN;
    }
    /// <summary>
    /// Feature is the numeric feature index, or 100 plus the categorical index, and Search uses it
    /// to avoid combining two conditions on the same feature.
    /// </summary>
    private sealed record Cond(RuleCondition Rule, ulong[] Mask, int Feature);
    private sealed class Group
    {
        public required int Tf;
        public required string Side;
        public required int[] Rows;
        public required List<Cond> Conds;
    }
    /// <summary>
    /// Kandidiert univariate Bedingungen: numerische Merkmale an Quantilen (20/40/60/80 %, <=q / >q),
    /// jeder kategorielle Wert; dedupliziert ueber deckungsgleiche Trefferzeilen.
    /// </summary>
    private static List<Cond> Conditions(int[] rows, TrapFeatures[] features, int minTrades)
    {
        // One ulong per 64 rows, rounded up: 130 rows need 3 words.
        var words = (rows.Length + 63) / 64;
        var result = new List<Cond>();
        var seen = new HashSet<string>();
        void Add(RuleCondition rule, int feature, Func<TrapFeatures, bool> holds)
        {
            var mask = new ulong[words];
            var hits = 0;
            for (var i = 0; i < rows.Length; i++)
            {
                if (holds(features[rows[i]]))
                {
                    mask[i >> 6] |= 1UL << (i & 63);
                    hits++;
                }
            }
            // A condition is dropped when it hits fewer than minTrades rows, when it hits every
            // row and so filters nothing, or when an earlier condition has the same mask. In that
            // last case the earlier one wins, so numeric conditions win over categorical ones.
            if (hits < minTrades || hits == rows.Length || !seen.Add(string.Join(',', mask)))
            {
                return;
            }
            result.Add(new Cond(rule, mask, feature));
        }
        for (var f = 0; f < TrapFeatures.NumericNames.Length; f++)
        {
            int fi = f;
            // NaN values are left out of the thresholds, and because comparisons with NaN are
            // false, such rows fall into neither the "<=" nor the ">" condition.
            var values = rows.Select(i => features[i].Numbers[fi]).Where(v => !double.IsNaN(v)).Order().ToArray();
            if (values.Length == 0)
            {
                continue;
            }
            // Thresholds are taken at index floor(q (n - 1)) of the sorted values, so 11 values
            // give indices 2, 4, 6 and 8; with tied data, Distinct drops repeated thresholds.
            foreach (var th in new[] { 0.2, 0.4, 0.6, 0.8 }.Select(q => values[(int)Math.Floor(q * (values.Length - 1))]).Distinct())
            {
                Add(new RuleCondition(TrapFeatures.NumericNames[f], "<=", th, null), f, x => x.Numbers[fi] <= th);
                Add(new RuleCondition(TrapFeatures.NumericNames[f], ">", th, null), f, x => x.Numbers[fi] > th);
            }
        }
        for (var c = 0; c < TrapFeatures.CategoricalNames.Length; c++)
        {
            int ci = c;
            // Ordinal sorting fixes the order of the values and so decides which of two conditions
            // with the same mask is kept.
            foreach (var value in rows.Select(i => features[i].Categories[ci]).Distinct().Order(StringComparer.Ordinal))
            {
                // For "=" the threshold 0 carries nothing, and the category string holds the
                // value.
                Add(new RuleCondition(TrapFeatures.CategoricalNames[c], "=", 0, value), 100 + c, x => x.Categories[ci] == value);
            }
        }
        return result;
    }
    /// <summary>
    /// Bester T-Wert ueber Einzelbedingungen, Paare verschiedener Merkmale und Dreier aus den
    /// besten Paaren (Beam) je Ziel. Ist <paramref name="found"/> gesetzt, werden je Ziel die besten
    /// Kandidaten mit verschiedenen Treffermengen eingetragen.
    /// </summary>
    private static (double Best, int Variants) Search(Group g, double[][] outcomes, int[] perm, RuleSearchOptions options, List<(int Target, int[] Conds)>? found)
    {
        // Ergebnisse je Ziel in (ggf. permutierter) Zeilenfolge, dazu die Maske der gueltigen Ergebnisse
        var n = g.Rows.Length;
        var words = (n + 63) / 64;
        var targets = Targets.Length;
        var y = new double[targets][];
        var eligible = new ulong[targets][];
        for (var t = 0; t < targets; t++)
        {
            y[t] = new double[n];
            eligible[t] = new ulong[words];
            for (var i = 0; i < n; i++)
            {
                // Under a permutation, group row i gets the outcome of another row from the same
                // Tf and side, and a bit in eligible marks each finite outcome.
                var v = outcomes[perm[g.Rows[i]]][t];
                y[t][i] = v;
                if (double.IsFinite(v))
                {
                    eligible[t][i >> 6] |= 1UL << (i & 63);
                }
            }
        }
        var best = double.NegativeInfinity;
        var variants = 0;
        var candidates = Enumerable.Range(0, targets).Select(_ => new List<(double Score, int[] Conds)>()).ToArray();
        var pairs = Enumerable.Range(0, targets).Select(_ => new List<(double, int, int)>()).ToArray();
        // Score rates a mask for every target and skips targets whose t-value is NaN. Only pairs,
        // where pairJ >= 0, are kept for the beam.
        void Score(ulong[] mask, int[] idx, int pairI, int pairJ)
        {
            for (var t = 0; t < targets; t++)
            {
                var value = T(mask, eligible[t], y[t], options.MinTrades);
                if (double.IsNaN(value))
                {
                    continue;
                }
                variants++;
                if (value > best)
                {
                    best = value;
                }
                if (found is not null)
                {
                    candidates[t].Add((value, idx));
                }
                if (pairJ >= 0)
                {
                    pairs[t].Add((value, pairI, pairJ));
                }
            }
        }
        // acc is reused for every pair, and candidates store only condition indices, so their
        // masks are rebuilt later.
        var acc = new ulong[words];
        var conds = g.Conds;
        for (var i = 0; i < conds.Count; i++)
        {
            Score(conds[i].Mask, [i], -1, -1);
        }
        // Pairs join only conditions on different features, and a MaxConditions below 2 skips
        // them.
        for (var i = 0; i < conds.Count && options.MaxConditions >= 2; i++)
        {
            for (var j = i + 1; j < conds.Count; j++)
            {
                if (conds[i].Feature == conds[j].Feature)
                {
                    continue;
                }
                And(acc, conds[i].Mask, conds[j].Mask);
                Score(acc, [i, j], i, j);
            }
        }
        // Dreier nur aus den besten Paaren (Beam) je Ziel, jedes Tripel einmal
        for (var t = 0; t < targets && options.MaxConditions >= 3; t++)
        {
            var seen = new HashSet<(int, int, int)>();
            // For each target, the best Beam pairs by t-value, with ties broken by index, get one
            // more condition on a third feature. seen makes sure that, for example, (1,4)+7 and
            // (1,7)+4 score {1,4,7} only once.
            foreach (var top in pairs[t].OrderByDescending(p => p.Item1).ThenBy(p => p.Item2).ThenBy(p => p.Item3).Take(options.Beam))
            {
                var (_, a, b) = top;
                And(acc, conds[a].Mask, conds[b].Mask);
                var full = new ulong[words];
                for (var c = 0; c < conds.Count; c++)
                {
                    if (conds[c].Feature == conds[a].Feature || conds[c].Feature == conds[b].Feature)
                    {
                        continue;
                    }
                    var trio = new[] { a, b, c };
                    Array.Sort(trio);
                    if (!seen.Add((trio[0], trio[1], trio[2])))
                    {
                        continue;
                    }
                    And(full, acc, conds[c].Mask);
                    // A triple is scored only for the target whose beam produced it, not for all
                    // targets.
                    var value = T(full, eligible[t], y[t], options.MinTrades);
                    if (double.IsNaN(value))
                    {
                        continue;
                    }
                    variants++;
                    if (value > best)
                    {
                        best = value;
                    }
                    if (found is not null)
                    {
                        candidates[t].Add((value, trio));
                    }
                }
            }
        }
        if (found is not null)
        {
            // Je Ziel die besten Kandidaten behalten, jede Treffermenge nur einmal.
            for (var t = 0; t < targets; t++)
            {
                var shapes = new HashSet<string>();
                // Candidates are ranked by score, with ties broken by the ordinal text of their
                // indices. Each mask is rebuilt and cut down to the rows that have outcomes, so
                // two rules that select the same scorable rows count once, and at most Keep such
                // shapes are kept per target.
                foreach (var candidate in candidates[t].OrderByDescending(c => c.Score).ThenBy(c => string.Join(',', c.Conds), StringComparer.Ordinal))
                {
                    var mask = (ulong[])conds[candidate.Conds[0]].Mask.Clone();
                    foreach (var i in candidate.Conds.Skip(1))
                    {
                        And(mask, mask, conds[i].Mask);
                    }
                    for (var w = 0; w < words; w++)
                    {
                        mask[w] &= eligible[t][w];
                    }
                    if (!shapes.Add(string.Join(',', mask)))
                    {
                        continue;
                    }
                    found.Add((t, candidate.Conds));
                    if (shapes.Count >= options.Keep)
                    {
                        break;
                    }
                }
            }
        }
        return (best, variants);
    }
    /// <summary>
    /// into may be the same array as a, as in the candidate rebuild, because each word is read
    /// before it is written.
    /// </summary>
    private static void And(ulong[] into, ulong[] a, ulong[] b)
    {
        for (var w = 0; w < into.Length; w++)
        {
            into[w] = a[w] & b[w];
        }
    }
    /// <summary>
    /// A one-sample t-value, mean / sqrt(variance / count), over the rows set in both mask and
    /// eligible. m &amp;= m - 1 clears the lowest set bit, and TrailingZeroCount gives its row. For
    /// the values 1, 2 and 3: the mean is 2, sumSq is 14, the variance is (14 - 12) / 2 = 1, and t
    /// is about 3.46.
    /// </summary>
    private static double T(ulong[] mask, ulong[] eligible, double[] y, int minTrades)
    {
        var count = 0;
        double sum = 0, sumSq = 0;
        for (var w = 0; w < mask.Length; w++)
        {
            for (var m = mask[w] & eligible[w]; m != 0; m &= m - 1)
            {
                var value = y[(w << 6) + BitOperations.TrailingZeroCount(m)];
                count++;
                sum += value;
                sumSq += value * value;
            }
        }
        if (count < minTrades)
        {
            return double.NaN;
        }
        var mean = sum / count;
        var variance = (sumSq - count * mean * mean) / (count - 1);
        // NaN for too few trades or near-zero variance tells callers to skip the combination
        // instead of ranking a huge or undefined value.
        return variance <= 1e-12 ? double.NaN : mean / Math.Sqrt(variance / count);
    }
}
