/*
 * Learns, for each of the user's order groups, which reference price the user places orders at
 * (levels, day/week/month medians, VWAP, POC) and what rule describes when. It then backtests that
 * rule and compares it against runs on shuffled days. Search drives everything: it maps places by
 * Index and labels each order with its nearest reference. It caches features per reference in
 * featsOf, grows rules through TraderLogic.Imitate and cross-checks them with CheckAll. Robot runs
 * on back and forward places with outcomes from the Outcomes delegate, and Rerun replays the same
 * rows over day permutations to set a chance bar. Groups are graded only after every group has
 * been traded, because the bar pools all of them.
 */
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Web.Research;

/// <summary>
/// Логика ПОСТАНОВКИ заявки. На истории: группа заявок пользователя → ориентир, у которого он ставит
/// (левел, медианы, VWAP, POC) → правило, когда он ставит. Правило проверяется по отрывкам истории,
/// прогоняется роботом до <c>BackTo</c> и на данных вперёд и сравнивается с прогонами на перемешанных днях.
/// Ничего не сохраняет.
/// </summary>
public static class OrderLogic
{
    /// <summary>
    /// Called once per place with the price offset at which the order would sit; Outcome is indexed
    /// by stop scale s, and Robot reads Then and Worked to decide whether a trade is made, missed
    /// or the day is closed.
    /// </summary>
    public delegate (double[] Outcome, bool Then, bool Worked) Outcomes(
        int place, OrderGroupSpec group, double priceOffsetAtr);

    /// <summary>Признаки, по которым растёт правило заявки: к признакам места добавлены смещение
    /// ориентира от цены и период ориентира.</summary>
    internal static readonly FeatureNames Names = new([.. SetupRules.Numbers, "ref_offset"], [.. SetupRules.Categories, "ref_period"]);

    // ------------------------------------------------- левел как он уже есть

    /// <summary>Уровни места со смещением от цены в ATR и периодом, ближние первыми.</summary>
    static (double Offset, string Period)[] LevelsOf(ScanPlace p)
    {
        // Precomputed levels are taken in their stored order; Zip stops at the shorter of the two
        // arrays.
        if (p.Levels != null)
            return [.. p.Levels.Offsets.Zip(p.Levels.Periods)];
        // Fallback from the market snapshot gives at most two levels, one above and one below.
        var m = p.Market;
        var xs = new List<(double, string)>();
        // A missing period becomes an empty string so that periods can be compared and grouped as
        // plain strings later.
        if (m.LevelAbove is { } above) xs.Add((above, m.LevelAbovePeriod ?? ""));
        if (m.LevelBelow is { } below) xs.Add((below, m.LevelBelowPeriod ?? ""));
        // Sorted by absolute distance, so for above 1.2 and below −0.4 the level below comes
        // first.
        return [.. xs.OrderBy(x => Math.Abs(x.Item1))];
    }

    /// <summary>Левел номер <paramref name="number"/> на пути заявки: 1 — ближайший, дальше дальше.
    /// Не нашёлся — <c>null</c>.</summary>
    static (double Offset, string Period)? Level(ScanPlace p, int side, string kind, int number)
    {
        // Counts only levels that lie on the order's way, so numbering is per side and kind, not
        // over all levels.
        var n = 0;
        foreach (var (offset, period) in LevelsOf(p))
        {
            // Example: levels −0.3, 0.5, 0.9 for a buy limit keep only −0.3, so level_1 is −0.3
            // and level_2 is null.
            if (!OnItsWay(side, kind, offset)) continue;
            // Numbering is 1-based because n is incremented before the comparison.
            if (++n == number) return (offset, period);
        }
        return null;
    }

    /// <summary>Ориентир на стороне заявки: лимитная ждёт цену против своей стороны, остальные — по ней.</summary>
    static bool OnItsWay(int side, string kind, double offset) =>
        offset != 0 && (kind == "limit" ? side * offset < 0 : side * offset > 0);

    // -------------------------------------------------- где группа ожидает сработать

    /// <summary>Ориентиры, у которых ищется граница заявки.</summary>
    public static readonly string[] Refs = ["level_1", "level_2", "level_3",
        "median_day", "median_week", "median_month", "vwap", "poc"];

    /// <summary>Смещение ориентира в ATR от цены; нет ориентира — <c>NaN</c>.</summary>
    public static double RefOffset(ScanPlace p, int side, string kind, string r)
    {
        // Level references carry a single digit after the six-character prefix "level_", read as
        // r[6].
        if (r.StartsWith("level_"))
        {
            // "level_2" gives number 2; a level that does not exist on the order's way yields NaN
            // rather than a fallback.
            var level = Level(p, side, kind, r[6] - '0');
            return level is { } got ? got.Offset : double.NaN;
        }
        var m = p.Market;
        // Unknown names, including the empty Ref given to orders with no nearest reference, and
        // missing market values both become NaN, which Allowed later rejects.
        return (r switch
        {
            "median_day" => m.MedianDay,
            "median_week" => m.MedianWeek,
            "median_month" => m.MedianMonth,
            "vwap" => m.Vwap,
            "poc" => m.Poc,
            _ => null,
        }) ?? double.NaN;
    }

    /// <summary>Период левела — часть ориентира: левел 2 недельного и левел 2 месячного — разные.
    /// У не-левелов периода нет.</summary>
    public static string RefPeriod(ScanPlace p, int side, string kind, string r)
    {
        // Medians, VWAP and POC share the empty period, so they do not split by period in features
        // or counts.
        if (!r.StartsWith("level_")) return "";
        var level = Level(p, side, kind, r[6] - '0');
        // An absent level and a level with no period both give the empty string.
        return level is { } got ? got.Period ?? "" : "";
    }

    /// <summary>Ориентир годится: не дальше порога <paramref name="maxOffset"/> ATR и на
    /// нужной стороне.</summary>
    public static bool Allowed(int side, string kind, double offset, double maxOffset) =>
        double.IsFinite(offset) && Math.Abs(offset) <= maxOffset && OnItsWay(side, kind, offset);

    /// <summary>Ориентир, ближе всех к границе ордера (в пределах <paramref name="band"/>).</summary>
    public static (string Ref, double Gap)? Nearest(ScanPlace p, int side, string kind, double orderOffset, double band)
    {
        (string Ref, double Gap)? best = null;
        // Refs are scanned in fixed order and only a strictly smaller gap replaces the best, so on
        // a tie the earlier reference wins.
        foreach (var r in Refs)
        {
            var offset = RefOffset(p, side, kind, r);
            // MaxValue disables the distance cap here: only finiteness and side filter references,
            // while the band below limits closeness to the order.
            if (!Allowed(side, kind, offset, double.MaxValue)) continue;
            var gap = Math.Abs(orderOffset - offset);
            // Example: order at −0.5, level_1 at −0.45 and vwap at −0.6 with band 0.2 give gaps
            // 0.05 and 0.1, so level_1 is chosen.
            if (gap <= band && (best is null || gap < best.Value.Gap)) best = (r, gap);
        }
        return best;
    }

    // ------------------------------------------------------------ поиск правила

    /// <summary>Учит, как пользователь ставит заявки, — до <c>BackTo</c> — и проверяет по тому, что было
    /// потом (<c>ForwardFrom</c>..<c>ForwardTo</c>).</summary>
    public static OrderLogicResult Search(IReadOnlyList<ScanPlace> places, IReadOnlyList<LogicOrder> orders,
        IReadOnlyList<OrderGroupSpec> groups, IReadOnlyList<double> scales, HistoryParts parts, OrderLogicOptions options,
        Outcomes outcomes)
    {
        // Rule-search settings; lo.F holds the thresholds used for shuffles, quarters and forward
        // checks.
        var lo = options.L;

        // Maps a place's Index to its position in places; every later place index (k, rows, sent)
        // is such a position.
        var byIndex = new Dictionary<int, int>();
        for (var k = 0; k < places.Count; k++) byIndex[places[k].Index] = k;

        // Learning orders are those up to BackTo whose place is known; later orders never train
        // rules.
        var mine = orders.Where(o => o.TradingDate <= parts.BackTo && byIndex.ContainsKey(o.Index)).ToList();
        // Includes dates after BackTo, so every day the user traded is kept out of both the back
        // and the forward robot runs.
        var hisDays = orders.Select(o => o.TradingDate).ToHashSet();
        var learnDays = mine.Select(o => o.TradingDate).ToHashSet();
        // Positions of all learning orders across every group, used to keep negative examples away
        // from any order.
        var sent = mine.Select(o => byIndex[o.Index]).ToArray();

        // Дни прогона — только до BackTo и без дней, в которые пользователь сам ставил заявки.
        var days = places.Where(p => p.TradingDate <= parts.BackTo && !hisDays.Contains(p.TradingDate))
            .Select(p => p.TradingDate).Distinct().OrderBy(d => d).ToArray();
        // Numbers the run days 0..n−1 in date order; day permutations and the (day, slot) table
        // work in these numbers.
        var dayNo = days.Select((d, i) => (d, i)).ToDictionary(x => x.d, x => x.i);
        // Built once before the group loop, so shuffle p means the same day permutation for every
        // group and rule, which lets its best t be taken over all rules together.
        var moves = TraderLogic.DayMovesFor(days.Length, lo.F); // одна и та же для всех групп
        // One entry per non-baseline rule and scale: group position, traded rule, back trades,
        // outcomes, back rows, their day numbers, the (day, slot) table and what Rerun needs to
        // replay it.
        var traded = new List<(int Group, OrderTradedRule Traded, List<int> Trades, double[] Outcome,
            int[] Rows, int[] DayOf, Dictionary<(int Day, int Slot), int> At, (bool[] Holds, (double[] Outcome, bool Then, bool Worked)[] O, int Scale, int Lifetime) X)>();
        var results = new List<OrderGroupResult>();
        // Place positions where any tried rule produced a Worked outcome; only its count is
        // reported.
        var worked = new HashSet<int>();

        foreach (var g in groups)
        {
            // Places count only inside the group's time window from g.From to g.To.
            bool InWindow(ScanPlace p) => SetupScan.IsPlace(p.TimeMs, g.From, g.To);

            // Each order gets the reference nearest its price within the band, or "" if none is
            // that close.
            var mineG = mine.Where(o => o.Side == g.Side && o.Kind == g.Kind)
                .Select(o => o with { Ref = Nearest(places[byIndex[o.Index]], g.Side, g.Kind, o.OffsetAtr, options.Band)?.Ref ?? "" }).ToList();
            var filled = mineG.Count(o => o.Fate == "filled");
            var cancelled = mineG.Count(o => o.Fate == "cancelled");
            var expired = mineG.Count(o => o.Fate == "expired");
            // Order lifetime is reported only when the group has orders and its lifetime is below
            // OrderLogicService.UntilCutoff.
            int? lifeMin = mineG.Count > 0 && g.Lifetime < OrderLogicService.UntilCutoff ? g.Lifetime : null;
            var result = new OrderGroupResult(g.Key, g.Name, g.Side > 0 ? "buy" : "sell", g.Kind,
                mineG.Count, filled, cancelled, expired, lifeMin, null, null, new Dictionary<string, int>(),
                null, null, g.Exit?.StopAtr, g.Exit?.TargetR, g.From.ToString("HH:mm"), g.To.ToString("HH:mm"),
                [], [], null, [], [], null, null,
                MedianMinutes(mineG.Where(o => o.Fate == "filled")),
                MedianMinutes(mineG.Where(o => o.Fate is "cancelled" or "expired")),
                null);
            // Groups with too few learning orders or without an exit (stop and target) get a note
            // and no rules, but they still take a slot in results.
            if (mineG.Count < lo.MinGroup || g.Exit == null)
            {
                results.Add(result with { Note = g.Exit == null
                    ? "Нет исполненных сделок группы: не из чего взять стоп и цель."
                    : $"Заявок группы до {parts.BackTo:dd.MM.yyyy}: {mineG.Count} — для поиска нужно {lo.MinGroup}." });
                continue;
            }

            // Самый дальний ориентир, который ещё берётся: 95% смещений заявок группы, не ближе полосы.
            var maxOff = Math.Max(options.Band,
                Math.Round(SetupRules.Quantile(mineG.Select(o => Math.Abs(o.OffsetAtr)).OrderBy(x => x).ToArray(), 0.95), 3));
            // Keeps the nearest reference together with its gap for counting, shifts and labels.
            var labeled = mineG.Select(o => (Order: o, Near: OrderLogic.Nearest(
                places[byIndex[o.Index]], g.Side, g.Kind, o.OffsetAtr, options.Band))).ToList();
            // The user's own days up to BackTo, within the window: the pool for positives'
            // context, negatives and the placebo.
            var hisPlaces = Enumerable.Range(0, places.Count)
                .Where(k => learnDays.Contains(places[k].TradingDate) && InWindow(places[k])).ToArray();
            // Placebo share for an order: the fraction of those places where its reference is
            // usable and the order's fixed price lies within 0.5 ATR of where its shift from that
            // reference would put it there. Orders with Ref "" get 0 because their reference
            // offset is NaN.
            double LearnShare(LogicOrder o) => hisPlaces.Length == 0 ? 0 : hisPlaces.Count(k =>
                OrderLogic.Allowed(g.Side, g.Kind, OrderLogic.RefOffset(places[k], g.Side, g.Kind, o.Ref), maxOff)
                && Math.Abs(places[k].OffsetAtr(g.Side, o.Price) - (o.OffsetAtr - OrderLogic.RefOffset(places[k], g.Side, g.Kind, o.Ref))) <= 0.5) / (double)hisPlaces.Length;
            // Price placebo: the share of his other orders in the group whose places put this
            // order's price within 0.5 ATR of their close. It is only computed for two or more
            // orders, because the divisor is Count − 1.
            double PeerShare(LogicOrder o) => mineG.Count(p =>
                p.Index != o.Index && SetupRules.Devs(places[byIndex[p.Index]], g.Side, o.Price) <= 0.5) / (double)(mineG.Count - 1);
            // Averaged over the group's orders; 0 when there are no places on the learning days.
            var placebo = mineG.Average(LearnShare);
            double? placeboPrice = mineG.Count >= 2 ? Math.Round(mineG.Average(PeerShare), 3) : null;
            // How many orders sit at each reference; orders near no reference are left out.
            var refs = labeled.Where(x => x.Near != null).GroupBy(x => x.Near!.Value.Ref)
                .ToDictionary(x => x.Key, x => x.Count());
            // Level counts split by period, keyed like "level_2:" followed by the period, so a
            // weekly and a monthly second level count apart.
            var refPeriods = labeled.Where(x => x.Near is { } n && n.Ref.StartsWith("level_"))
                .GroupBy(x => x.Near!.Value.Ref + ":" + OrderLogic.RefPeriod(places[byIndex[x.Order.Index]], g.Side, g.Kind, x.Near!.Value.Ref))
                .ToDictionary(x => x.Key, x => x.Count());
            // Сдвиг цены заявки от ориентира (медиана, в ATR, по стороне).
            var shifts = labeled.Where(x => x.Near != null)
                .Select(x => (x.Order.OffsetAtr - OrderLogic.RefOffset(places[byIndex[x.Order.Index]], g.Side, g.Kind, x.Near!.Value.Ref)) * g.Side)
                .OrderBy(x => x).ToArray();
            // The median shift is sign-adjusted by side, so it means the same for buys and sells;
            // it is 0 when no order is near any reference.
            var shift = shifts.Length == 0 ? 0 : Math.Round(SetupRules.Quantile(shifts, 0.5), 3);
            // Места, где пользователь мог бы поставить, но не ставил: вдали от его же заявок.
            var neg = hisPlaces.Where(k => !sent.Any(e => places[e].TradingDate == places[k].TradingDate
                && Math.Abs(places[e].TimeMs - places[k].TimeMs) <= lo.Near * SessionCalendar.MinuteMs)).ToArray();

            // Per-reference feature cache indexed by place position; an entry with null Numbers
            // has not been computed yet, so rows are filled lazily and only once.
            var featsOf = new Dictionary<string, (double[] Numbers, string[] Categories)[]>();
            void AddFeatures(string r, IEnumerable<int> rows)
            {
                if (!featsOf.TryGetValue(r, out var feats))
                    featsOf[r] = feats = new (double[] Numbers, string[] Categories)[places.Count];
                foreach (var k in rows)
                {
                    if (feats[k].Numbers != null) continue;
                    // Base features come from the place's market snapshot; the reference's
                    // absolute offset and its period are added to match Names.
                    var (numbers, categories) = SetupRules.Features(places[k].Market, g.Side);
                    feats[k] = ([.. numbers, Math.Abs(OrderLogic.RefOffset(places[k], g.Side, g.Kind, r))],
                        [.. categories, OrderLogic.RefPeriod(places[k], g.Side, g.Kind, r)]);
                }
            }

            var rules = new List<OrderRule>();
            foreach (var r in Refs)
            {
                // Fills features for every reference on all learning places and order places,
                // which CheckAll relies on because it indexes featsOf by any reference.
                AddFeatures(r, hisPlaces.Concat(labeled.Select(x => byIndex[x.Order.Index])));
                var feats = featsOf[r];
                // Positives for reference r are the orders whose nearest reference is r.
                var picked = labeled.Where(x => x.Near?.Ref == r).Select(x => byIndex[x.Order.Index]).ToArray();
                // Negatives for r are only those where r exists on the order's side within maxOff,
                // so a rule is not credited for rejecting places lacking the reference.
                var negR = neg.Where(k => OrderLogic.Allowed(g.Side, g.Kind, OrderLogic.RefOffset(places[k], g.Side, g.Kind, r), maxOff)).ToArray();
                // The group's total order count is passed so that Imitate can judge what share of
                // all orders a rule catches.
                rules.AddRange(TraderLogic.Imitate(picked, negR, feats, lo, Names, mineG.Count).Select(x => new OrderRule(r, x)));
            }

            // Best J first; on equal J the simpler rule wins, then only lo.Show rules are kept.
            rules = rules.OrderByDescending(x => x.Rule.J).ThenBy(x => x.Rule.Conditions.Count)
                .Take(lo.Show).ToList();
            // Cross-validation across day folds, run independently of the rules kept above.
            var (check, usedRefs) = CheckAll(mineG, neg, places, byIndex, g, featsOf, lo, options.Band);
            // The position this group's result will take in results, used to match its traded
            // rules when grading.
            var groupNo = results.Count;
            var traded0 = new List<OrderTradedRule>();
            // Кроме найденных правил — проба: любая заявка у того же ориентира, без условий.
            foreach (var (rule, baseline) in rules.Take(lo.Trade).Select(x => (x, false)).Concat(rules.Take(lo.Trade)
                .Select(x => x.Ref).Distinct().Select(r => (new OrderRule(r, new ImitationRule([], 0, mineG.Count, 0, 0)), true))))
            {
                // Candidate places exclude every day the user traded, stay inside the window and
                // need the rule's reference within maxOff.
                int[] PlacesIn(Func<ScanPlace, bool> part) => Enumerable.Range(0, places.Count)
                    .Where(k => part(places[k]) && !hisDays.Contains(places[k].TradingDate) && InWindow(places[k])
                        && OrderLogic.Allowed(g.Side, g.Kind, OrderLogic.RefOffset(places[k], g.Side, g.Kind, rule.Ref), maxOff)).ToArray();
                var back = PlacesIn(p => p.TradingDate <= parts.BackTo);
                var forward = PlacesIn(p => p.TradingDate >= parts.ForwardFrom && p.TradingDate <= parts.ForwardTo);
                // Back and forward places outside the learning days are not in the cache yet, so
                // their features are added before testing conditions.
                AddFeatures(rule.Ref, back.Concat(forward));
                var feats = featsOf[rule.Ref];
                var backHolds = Holding(rule.Rule.Conditions, back, feats);
                var forwardHolds = Holding(rule.Rule.Conditions, forward, feats);
                // The order is placed at the reference plus the median shift turned back to the
                // side's sign: a sell with reference 0.8 and shift 0.1 sits at 0.8 − 0.1 = 0.7.
                double PriceOffset(int k) => OrderLogic.RefOffset(places[k], g.Side, g.Kind, rule.Ref) + g.Side * shift;
                // Outcomes are computed once per rule and reused for every stop scale.
                var backO = Compute(back, k => outcomes(k, g, PriceOffset(k)));
                var forwardO = Compute(forward, k => outcomes(k, g, PriceOffset(k)));
                // Counts places from back and forward runs alike.
                foreach (var (place, o) in back.Zip(backO).Concat(forward.Zip(forwardO)))
                    if (o.Worked) worked.Add(place);

                // Back places are up to BackTo and off the user's days, so each of their dates has
                // a number in dayNo.
                var dayOf = back.Select(k => dayNo[places[k].TradingDate]).ToArray();
                // Maps a day number and intraday slot to a back row; if two rows share both, the
                // later row is kept.
                var at = new Dictionary<(int Day, int Slot), int>();
                for (var j = 0; j < back.Length; j++)
                    at[(dayOf[j], SetupRules.Slot(places[back[j]].Market))] = j;

                // Each stop scale gives a separate traded rule with its own back and forward
                // statistics.
                for (var s = 0; s < scales.Count; s++)
                {
                    var (take, seen, made) = Robot(back, backHolds, backO, s, places, g.Lifetime);
                    var forwardTake = Robot(forward, forwardHolds, forwardO, s, places, g.Lifetime).Take;
                    var outcome = backO.Select(o => o.Outcome[s]).ToArray();
                    var backStats = PartStats.Of(take.Select(j => outcome[j]).ToList());
                    var forwardStats = PartStats.Of(forwardTake.Select(j => forwardO[j].Outcome[s]).ToList());
                    // Chance, steadiness and forward fields start empty and are filled in the
                    // grading loop.
                    var tradedRule = new OrderTradedRule(rule, scales[s], seen, made, backStats, forwardStats, false, false, 0, 0, false, null);
                    // Baselines are kept apart, so they do not enter the shuffled-day bar and only
                    // serve as the forward comparison.
                    if (baseline) traded0.Add(tradedRule);
                    else traded.Add((groupNo, tradedRule, take, outcome, back, dayOf, at, (backHolds, backO, s, g.Lifetime)));
                }
            }

            // AtRef is the share of the group's orders that have a reference within the band.
            results.Add(result with
            {
                AtRef = Math.Round(labeled.Count(x => x.Near != null) / (double)mineG.Count, 3),
                Placebo = Math.Round(placebo, 3),
                Refs = refs,
                Shift = shift,
                MaxOffset = maxOff,
                Imitation = rules,
                CheckRefs = usedRefs,
                Check = check,
                Baselines = traded0,
                PlaceboPrice = placeboPrice,
                RefPeriods = refPeriods,
                Note = rules.Count == 0 ? "Не нашлось правила, которое ловит хотя бы половину заявок группы у одного ориентира." : null,
            });
        }

        // Те же правила на перемешанных днях: 95-й процентиль лучшей t по всем правилам — планка случайности.
        var chance = new double[moves.Count];
        // Starting at minus infinity lets shuffles where no rule reaches a finite t drop out of
        // the bar.
        Array.Fill(chance, double.NegativeInfinity);
        // Trade counts per rule per shuffle, reported later as a median.
        var chanceTrades = traded.Select(_ => new int[moves.Count]).ToArray();
        // Each shuffle writes only its own slot p in chance and chanceTrades, so parallel
        // iterations do not share writes.
        Parallel.For(0, moves.Count, p =>
        {
            var best = double.NegativeInfinity;
            for (var b = 0; b < traded.Count; b++)
            {
                var x = traded[b];
                // Replays the rule's holding back rows with outcomes borrowed from the permuted
                // days.
                var (trades, _, oms) = Rerun(x.Rows, x.X.Holds, x.X.O, x.DayOf, x.At, moves[p], x.X.Scale, places, x.X.Lifetime);
                chanceTrades[b][p] = trades.Count;
                // T is computed with lo.F.MinTrades as its minimum trade count.
                var tchance = SetupRules.T(trades, oms.Select(z => z.Outcome[x.X.Scale]).ToArray(), lo.F.MinTrades);
                if (tchance > best) best = tchance;
            }
            chance[p] = best;
        });
        // The bar is the 95th percentile by nearest rank; with 40 finite values that is index
        // ceil(38) − 1 = 37, the 38th smallest, and it is null when no value is finite.
        var f = chance.Where(double.IsFinite).OrderBy(v => v).ToArray();
        double? bar = f.Length == 0 ? null : Math.Round(f[Math.Min(f.Length - 1, (int)Math.Ceiling(0.95 * f.Length) - 1)], 3);

        // b equals the groupNo stored with each traded rule, because skipped groups also added a
        // result.
        for (var b = 0; b < results.Count; b++)
        {
            var g = results[b];
            var graded = traded.Where(x => x.Group == b).Select(x =>
            {
                // Quarters in which the rule's back trades came out up, out of all quarters
                // counted.
                var (q, total) = TraderLogic.QuartersOf(x.Trades, x.Outcome, x.DayOf, lo.F);
                // The baseline with the same reference and stop scale, whose forward mean R the
                // rule must beat.
                var baseForward = g.Baselines.FirstOrDefault(bl => bl.Rule.Ref == x.Traded.Rule.Ref && bl.StopScale == x.Traded.StopScale)?.Forward;
                // Sorted trade counts over shuffles; the middle element, the upper one for an even
                // count, is reported as ChanceTrades.
                var sortedCounts = chanceTrades[traded.IndexOf(x)].OrderBy(n => n).ToArray();
                return x.Traded with
                {
                    ChanceTrades = sortedCounts.Length != 0 ? sortedCounts[sortedCounts.Length / 2] : null,
                    BeatsChance = bar is { } need && x.Traded.Backtest.TStat > need,
                    Steady = total >= lo.F.MinQuarters && q * 3 >= total * 2,
                    QuartersUp = q,
                    Quarters = total,
                    // Держит вперёд: хватает сделок, средний R выше нуля и выше пробы без условий.
                    HoldsForward = x.Traded.Forward.Trades >= lo.F.MinForwardTrades && x.Traded.Forward.MeanR > 0
                        && x.Traded.Forward.MeanR > (baseForward?.MeanR ?? 0),
                };
            }).OrderByDescending(r => r.Passed).ThenByDescending(r => r.Backtest.TStat ?? double.NegativeInfinity).ToList();
            // Rules are ordered with those that pass first, then by back t, with a missing t last.
            results[b] = g with { Rules = graded };
        }

        // Returns all orders, learning orders, traded rule count, the chance bar, per-group
        // results and the count of Worked places.
        return new OrderLogicResult(orders.Count, mine.Count, traded.Count, bar, results,
            worked.Count,
            mine.Count == 0 ? $"Ваших заявок до {parts.BackTo:dd.MM.yyyy} нет: учиться не на чем." : null);
    }

    /// <summary>Прогон робота по дням, переставленным по <paramref name="move"/>: каждое место берёт исход
    /// того же слота в дне, на который его день переставлен.</summary>
    public static (List<int> Take, int[] Rows, (double[] Outcome, bool Then, bool Worked)[] O) Rerun(int[] back, bool[] holds,
        (double[] Outcome, bool Then, bool Worked)[] o, int[] dayOf, Dictionary<(int Day, int Slot), int> at, int[] move, int s,
        IReadOnlyList<ScanPlace> places, int lifetime)
    {
        // Rows and their borrowed outcomes are built in parallel lists, so position j in one
        // matches j in the other.
        var rows = new List<int>();
        var outs = new List<(double[] Outcome, bool Then, bool Worked)>();
        for (var j = 0; j < back.Length; j++)
        {
            // Only rows where the rule holds are replayed.
            if (!holds[j]) continue;
            // Days the permutation does not cover map to −1 and are dropped.
            var day = dayOf[j] < move.Length ? move[dayOf[j]] : -1;
            // The row takes the outcome of the back row at the same slot on the day its day maps
            // to; with no such row it is skipped.
            if (day >= 0 && at.TryGetValue((day, SetupRules.Slot(places[back[j]].Market)), out var from))
            {
                rows.Add(back[j]);
                outs.Add(o[from]);
            }
        }
        var rowArray = rows.ToArray();
        var outArray = outs.ToArray();
        // Every kept row already satisfies the rule, so Robot gets all-true holds; days still
        // follow each row's own date, so at most one trade per original day.
        var take = Robot(rowArray, Enumerable.Repeat(true, rowArray.Length).ToArray(), outArray, s, places, lifetime).Take;
        return (take, rowArray, outArray);
    }

    /// <summary>Проверка правила по отрывкам истории: учится без отрывка, проверяет на нём — сколько его
    /// заявок ловит и у скольких мест без заявок срабатывает зря.</summary>
    internal static (ImitationCheck? Check, List<string> Which) CheckAll(List<LogicOrder> mine, int[] neg,
        IReadOnlyList<ScanPlace> places, Dictionary<int, int> byIndex, OrderGroupSpec g,
        Dictionary<string, (double[] Numbers, string[] Categories)[]> featsOf, TraderLogicOptions lo, double band)
    {
        // One entry per fold: the reference chosen in that fold, or "—".
        var which = new List<string>();
        // Fold days come from learning orders and negative places alike, sorted so that folds are
        // contiguous stretches of time.
        var days = mine.Select(o => o.TradingDate).Concat(neg.Select(k => places[k].TradingDate)).Distinct().OrderBy(d => d).ToArray();
        var folds = Math.Min(lo.Folds, days.Length);
        // Fewer than two folds leave nothing to hold out, so no check is returned.
        if (folds < 2) return (null, which);
        // Example: 10 days and 3 folds give i·3/10, so days 0–3 go to fold 0, days 4–6 to fold 1
        // and days 7–9 to fold 2.
        var fold = days.Select((d, i) => (d, i * folds / days.Length)).ToDictionary(x => x.d, x => x.Item2); // отрывки одинаковой ширины
        bool InFold(DateOnly d, int q) => fold.TryGetValue(d, out var f) && f == q;
        var caught = 0; var outs = 0;
        long cost = 0, refCost = 0;
        for (var q = 0; q < folds; q++)
        {
            var train = mine.Where(o => !InFold(o.TradingDate, q)).ToList();
            var holdMine = mine.Where(o => InFold(o.TradingDate, q)).ToList();
            var trainNeg = neg.Where(k => !InFold(places[k].TradingDate, q)).ToArray();
            var holdNeg = neg.Where(k => InFold(places[k].TradingDate, q)).ToArray();
            // Every held-out order counts in the denominator, even in folds where no rule is
            // found.
            outs += holdMine.Count;
            if (train.Count == 0) { which.Add("—"); continue; }
            // The distance cap is re-derived from training orders only, without the rounding
            // Search applies.
            var maxOffQ = Math.Max(band, SetupRules.Quantile(train.Select(o => Math.Abs(o.OffsetAtr)).OrderBy(x => x).ToArray(), 0.95));
            var near = train.Select(o => (Order: o, Near: OrderLogic.Nearest(places[byIndex[o.Index]], g.Side, g.Kind, o.OffsetAtr, band))).ToList();
            (string Ref, ImitationRule Rule)? pair = null;
            foreach (var r in Refs)
            {
                var caughtNow = near.Where(x => x.Near?.Ref == r).Select(x => byIndex[x.Order.Index]).ToArray();
                var negNow = trainNeg.Where(k => OrderLogic.Allowed(g.Side, g.Kind, OrderLogic.RefOffset(places[k], g.Side, g.Kind, r), maxOffQ)).ToArray();
                // Takes Imitate's first rule for each reference, with the minimum catch scaled by
                // FoldNeed to the training size.
                var rule = TraderLogic.Imitate(caughtNow, negNow, featsOf[r], lo with { MinCaught = TraderLogic.FoldNeed(lo.MinCaught, train.Count, mine.Count) }, Names, train.Count).FirstOrDefault();
                // Across references the highest J wins; on a tie the earlier reference in Refs
                // stays.
                if (rule is not null && (pair is null || rule.J > pair.Value.Rule.J)) pair = (r, rule);
            }
            if (pair is null) { which.Add("—"); continue; }
            var (fr, fRule) = pair.Value;
            which.Add(fr);
            var feats = featsOf[fr];
            // Tests one place by masking a single row, so the answer is bit 0 of word 0.
            bool Holds(int k) => fRule.Conditions.All(c => Names.Mask(c, [k], feats)[0] != 0UL);
            // A held-out order is caught only if its nearest reference is the fold's chosen one
            // and the rule holds at its place.
            caught += holdMine.Count(o => OrderLogic.Nearest(places[byIndex[o.Index]], g.Side, g.Kind, o.OffsetAtr, band)?.Ref == fr
                && Holds(byIndex[o.Index]));
            // False alarms are measured only among held-out non-order places where the chosen
            // reference is usable.
            var ok = holdNeg.Where(k => OrderLogic.Allowed(g.Side, g.Kind, OrderLogic.RefOffset(places[k], g.Side, g.Kind, fr), maxOffQ)).ToArray();
            refCost += ok.Length;
            cost += ok.Count(Holds);
        }
        // Returns the catch rate of held-out orders and the false-fire rate on usable non-order
        // places, each null when its denominator is zero.
        return (new ImitationCheck(folds, caught, outs,
            outs == 0 ? null : Math.Round((double)caught / outs, 4),
            refCost == 0 ? null : Math.Round((double)cost / refCost, 4)), which);
    }

    /// <summary>Для каждой строки: выполнены ли все условия правила.</summary>
    static bool[] Holding(IReadOnlyList<SetupRuleCondition> conds, int[] rows, (double[] Numbers, string[] Categories)[] feats)
    {
        // With no conditions every row holds.
        var holds = Enumerable.Repeat(true, rows.Length).ToArray();
        foreach (var c in conds)
        {
            // The mask packs one bit per row, 64 rows per ulong word.
            var mask = Names.Mask(c, rows, feats);
            for (var j = 0; j < rows.Length; j++)
                if ((mask[j >> 6] & (1UL << j)) == 0) holds[j] = false;
        }
        return holds;
    }

    /// <summary>
    /// Runs the outcome function for every row in parallel, so the delegate is called from several
    /// threads at once; result j matches rows[j].
    /// </summary>
    static (double[] Outcome, bool Then, bool Worked)[] Compute(int[] rows, Func<int, (double[] Outcome, bool Then, bool Worked)> outcome)
    {
        var result = new (double[] Outcome, bool Then, bool Worked)[rows.Length];
        Parallel.For(0, rows.Length, j => result[j] = outcome(rows[j]));
        return result;
    }

    /// <summary>Робот по правилу: за день не больше одной сделки; после неудачной попытки ждёт, пока
    /// заявка отживёт свой срок, и только потом пробует снова.</summary>
    public static (List<int> Take, int Seen, int Made) Robot(int[] rows, bool[] holds, (double[] Outcome, bool Then, bool Worked)[] o,
        int s, IReadOnlyList<ScanPlace> places, int lifetime)
    {
        // Take holds positions within rows, seen counts attempts that did not close the day and
        // made counts trades.
        var take = new List<int>(); var seen = 0; var made = 0;
        DateOnly? day = null; var taken = false;
        var answerUntil = long.MinValue;
        for (var k = 0; k < rows.Length; k++)
        {
            var p = places[rows[k]];
            // Rows must be in time order; any change of trading date resets the one-trade-per-day
            // flag and the wait.
            if (day != p.TradingDate) { day = p.TradingDate; taken = false; answerUntil = long.MinValue; }
            if (taken || holds[k] is false || p.TimeMs < answerUntil) continue;
            // A Worked outcome closes the day without counting as seen or made.
            if (o[k].Worked) taken = true; else
            {
                seen++;
                // A trade needs Then and a defined outcome at scale s; otherwise the robot waits
                // one minute plus the lifetime, so with lifetime 5 a miss at 10:00 blocks until
                // 10:06.
                if (o[k].Then && !double.IsNaN(o[k].Outcome[s])) { made++; take.Add(k); taken = true; }
                else answerUntil = p.TimeMs + SessionCalendar.MinuteMs + lifetime * SessionCalendar.MinuteMs;
            }
        }
        return (take, seen, made);
    }

    /// <summary>
    /// Median of order lifetimes in minutes; null for an empty list.
    /// </summary>
    internal static double? MedianMinutes(IEnumerable<LogicOrder> list)
    {
        var xs = list.Select(o => o.Minutes).OrderBy(x => x).ToArray();
        return xs.Length > 0 ? SetupRules.Quantile(xs.Select(x => (double)x).ToArray(), 0.5) : null;
    }
}
