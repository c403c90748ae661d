/*
 * Finds market conditions that separate a trader's entries from other places on the same learning
 * days, then scores them on history and on a later forward range. Search splits the examples at
 * the learning cutoff and builds positive and negative place sets for each group. Imitate, fed by
 * Conditions, ranks single, paired and tripled conditions, and CrossCheck repeats that search fold
 * by fold. Each kept rule becomes a model on days without the trader's trades. Block permutations
 * of those days set a chance bar for the best t-statistic. Quarters and forward statistics then
 * decide steadiness and whether the rule holds forward.
 */
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Web.Research;

/// <summary>Логика трейдера по его сделкам: ищем условия рынка, которые отличают его входы
/// от прочих мест тех же дней обучения, и проверяем их на истории и на отрезке вперёд.</summary>
public static class TraderLogic
{
	public static (TraderLogicResult Result, int NewInternalScans) Search(string root,
		IReadOnlyList<ScanPlace> places, IReadOnlyList<LogicExample> examples,
		IReadOnlyList<LogicGroupSpec> groups, IReadOnlyList<double> scales,
		HistoryParts parts, TraderLogicOptions options,
		Func<LogicGroupSpec, (double? Stop, double? Target, LogicExitStyle Style)>? described = null, int impulsive = 0)
	{
		var rulesOptions = options.F;
		// Only trades up to BackTo are learned from, but hisDays keeps every trade day, so later
		// trade days are also left out of test and forward sets.
		var learning = examples.Where(e => e.TradingDate <= parts.BackTo).ToList();
		var hisDays = examples.Select(e => e.TradingDate).ToHashSet();
		var learnDays = learning.Select(e => e.TradingDate).ToHashSet();
		// Maps a place's Index to its position in places; examples whose Index has no place are
		// dropped everywhere below.
		var byIndex = new Dictionary<int, int>();
		for (var k = 0; k < places.Count; k++) byIndex[places[k].Index] = k;

		var entries = learning.Where(e => byIndex.ContainsKey(e.Index)).Select(e => byIndex[e.Index]).ToArray();
		var ranges = new[] { $"{parts.BackFrom:dd.MM.yyyy}–{parts.BackTo:dd.MM.yyyy}",
			$"{parts.ForwardFrom:dd.MM.yyyy}–{parts.ForwardTo:dd.MM.yyyy}",
			$"{parts.FinalFrom:dd.MM.yyyy}–{parts.FinalTo:dd.MM.yyyy} (закрыт)" };

		// Days with no trader trade up to BackTo, numbered in date order; these numbers are what
		// DayMoves permutes.
		var histories = places.Where(p => p.TradingDate <= parts.BackTo && !hisDays.Contains(p.TradingDate))
			.Select(p => p.TradingDate).Distinct().OrderBy(d => d).ToArray();
		var dayNo = histories.Select((d, i) => (d, i)).ToDictionary(x => x.d, x => x.i);
		var moves = DayMoves(histories.Length, rulesOptions);
		var models = new List<(int Group, ImitationRule Rule, int Scale, List<int> Picks, double[] Y, int[] Rows, int[] DayOf, (Dictionary<(int Day, int Slot), int> Start, PartStats Forward) Scored)>();
		var groupResults = new List<(LogicGroupSpec Spec, List<ImitationRule> Rules, ImitationCheck? Bias, List<SetupBaseline> Baselines, string? Note, int NTraders, int NPositive, double? Back)>();
		var newScans = 0;
		var scanned = new HashSet<int>();

		foreach (var g in groups)
		{
			var match = learning.Where(e => e.Side == g.Side && (g.Kind is null || e.Kind == g.Kind)
				&& byIndex.ContainsKey(e.Index)).ToList();
			var positive = match.Count(e => e.R > 0);
			double? back = match.Count == 0 ? null : Math.Round(match.Average(e => e.R), 3);
			// Groups under MinGroup still get a row with a note, but no rules and no models.
			if (match.Count < options.MinGroup)
			{
				groupResults.Add((g, new(), null, new(),
					$"Сделок группы до {parts.BackTo:dd.MM.yyyy}: {match.Count} — для поиска нужно {options.MinGroup}.",
					match.Count, positive, back));
				continue;
			}

			var all = places.Select(p => SetupRules.Features(p.Market, g.Side)).ToArray();
			var picks = match.Select(e => byIndex[e.Index]).ToArray();
			// Negatives are places on learning days inside the group's time window, except those
			// within Near minutes of any trader entry on that day. With Near = 15, a place 10
			// minutes after an entry is excluded.
			var learn = Enumerable.Range(0, places.Count).Where(k => learnDays.Contains(places[k].TradingDate)
				&& SetupScan.IsPlace(places[k].TimeMs, g.From, g.To) && !entries.Any(e => places[e].TradingDate == places[k].TradingDate
				&& Math.Abs(places[e].TimeMs - places[k].TimeMs) <= options.Near * SessionCalendar.MinuteMs)).ToArray();
			var rules = Imitate(picks, learn, all, options).Take(options.Show).ToList();
			var bias = CrossCheck(picks, learn, places, all, options);
			var test = Enumerable.Range(0, places.Count).Where(k => places[k].TradingDate <= parts.BackTo
				&& !hisDays.Contains(places[k].TradingDate) && SetupScan.IsPlace(places[k].TimeMs, g.From, g.To)).ToArray();
			var forward = Enumerable.Range(0, places.Count).Where(k => places[k].TradingDate >= parts.ForwardFrom
				&& places[k].TradingDate <= parts.ForwardTo && !hisDays.Contains(places[k].TradingDate)
				&& SetupScan.IsPlace(places[k].TimeMs, g.From, g.To)).ToArray();
			// Counts each Unknown place once across all groups, because scanned is shared by them.
			foreach (var k in test.Concat(forward))
				if (places[k].Unknown && scanned.Add(k)) newScans++;
			var testDays = SetupRules.DayStarts(test, places);
			var forwardDays = SetupRules.DayStarts(forward, places);
			double[] Side(int k) => g.Side > 0 ? places[k].BuyR : places[k].SellR;
			var dayOf = test.Select(k => dayNo[places[k].TradingDate]).ToArray();
			var start = new Dictionary<(int Day, int Slot), int>();
			// Maps (day, slot) to a row of test; if a pair repeats, the later row wins. The
			// permutation test uses it to find the same slot on a moved day.
			for (var k = 0; k < test.Length; k++) start[(dayOf[k], SetupRules.Slot(places[test[k]].Market))] = k;
			var baselines = new List<SetupBaseline>();
			for (var n = 0; n < scales.Count; n++)
			{
				// Outcome arrays hold all scales of one exit side by side, so exit 2 with 3 scales
				// at scale 1 reads index 7.
				var o = g.Exit * scales.Count + n;
				var y = test.Select(k => Side(k)[o]).ToArray();
				var forwardY = forward.Select(k => Side(k)[o]).ToArray();
				// Bit masks of rows with a known outcome; rule masks are ANDed into copies of
				// them, so NaN rows are never picked.
				var testKnown = Known(y);
				var forwardKnown = Known(forwardY);
				var forwardBase = PartStats.Of(SetupRules.Firsts(forwardKnown, forwardDays, forward.Length).Select(j => forwardY[j]).ToList());
				baselines.Add(new SetupBaseline(g.Side > 0 ? "buy" : "sell", scales[n],
					PartStats.Of(SetupRules.Firsts(testKnown, testDays, test.Length).Select(j => y[j]).ToList()), forwardBase));

				foreach (var rule in rules.Take(options.Trade))
				{
					var testMask = (ulong[])testKnown.Clone();
					foreach (var term in rule.Conditions) SetupRules.And(testMask, SetupRules.Mask(term, test, all));
					var testPicks = SetupRules.Firsts(testMask, testDays, test.Length);
					var forwardMask = (ulong[])forwardKnown.Clone();
					foreach (var term in rule.Conditions) SetupRules.And(forwardMask, SetupRules.Mask(term, forward, all));
					var forwardStats = PartStats.Of(SetupRules.Firsts(forwardMask, forwardDays, forward.Length).Select(j => forwardY[j]).ToList());
					models.Add((groupResults.Count, rule, n, testPicks, y, test, dayOf, (start, forwardStats)));
				}
			}

			groupResults.Add((g, rules, bias, baselines,
				rules.Count == 0 ? "Не нашлось условий, которые ловят хотя бы половину входов группы." : null,
				match.Count, positive, back));
		}

		// Для каждой перестановки дней — лучший t среди всех правил.
		var bestT = new double[moves.Count];
		// Negative infinity lets the first finite t win, and keeps permutations where no model
		// produced a t out of the threshold.
		Array.Fill(bestT, double.NegativeInfinity);
		for (var w = 0; w < moves.Count; w++)
			foreach (var m in models)
			{
				var y = new double[m.Picks.Count];
				for (var k = 0; k < y.Length; k++)
				{
					var row = m.Picks[k];
					// A pick keeps its slot but takes the outcome of that slot on the moved day.
					// If the day moved past the end, or that slot is missing there, the outcome is
					// NaN.
					var movedDay = moves[w][m.DayOf[row]];
					y[k] = movedDay < 0 ? double.NaN : m.Scored.Start.TryGetValue((movedDay, SetupRules.Slot(places[m.Rows[row]].Market)), out var i) ? m.Y[i] : double.NaN;
				}
				// Taking the maximum over every model makes the bar allow for having tried many
				// rules at once.
				var t = SetupRules.T(Enumerable.Range(0, y.Length).ToList(), y, rulesOptions.MinTrades);
				if (t > bestT[w]) bestT[w] = t;
			}
		// With 200 finite values, the index is ceil(190) - 1 = 189, the 190th smallest.
		var sorted = bestT.Where(double.IsFinite).OrderBy(v => v).ToArray();
		// Порог — 95-й перцентиль; без перестановок он неизвестен.
		double? Threshold = sorted.Length == 0 ? null
			: Math.Round(sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(0.95 * sorted.Length) - 1)], 3);

		var groupRows = new List<LogicGroupResult>();
		for (var j = 0; j < groupResults.Count; j++)
		{
			var (g, rules, bias, baselines, note, trades, positive, back) = groupResults[j];
			var results = new List<LogicRule>();
			foreach (var m in models.Where(x => x.Group == j))
			{
				var backtest = PartStats.Of(m.Picks.Where(p => !double.IsNaN(m.Y[p])).Select(p => m.Y[p]).ToList());
				var quarters = Quarters(m.Picks, m.Y, m.DayOf, rulesOptions);
				var baseline = baselines[m.Scale].Forward;
				// No threshold means no rule can beat chance.
				var beatsChance = Threshold.HasValue && backtest.TStat is { } t && t > Threshold.Value;
				// Steady needs at least MinQuarters counted segments, with two thirds of them up.
				// Six counted with four up gives 12 >= 12, which passes.
				var steady = quarters.Counted >= rulesOptions.MinQuarters && quarters.Up * 3 >= quarters.Counted * 2;
				// Forward must have enough trades and a positive mean above the same-scale
				// baseline. A missing baseline mean counts as 0.
				var holdsForward = m.Scored.Forward.Trades >= rulesOptions.MinForwardTrades && m.Scored.Forward.MeanR is > 0
					&& m.Scored.Forward.MeanR > (baseline.MeanR ?? 0);
				results.Add(new(m.Rule, scales[m.Scale], backtest, m.Scored.Forward, beatsChance, steady,
					quarters.Up, quarters.Counted, holdsForward));
			}

			var exit = described?.Invoke(g);
			groupRows.Add(new(g.Key, g.Name, g.Side > 0 ? "buy" : "sell", g.Kind, trades, positive, back, exit?.Stop, exit?.Target,
				g.From.ToString("HH:mm"), g.To.ToString("HH:mm"), exit?.Style, rules, bias,
				results.OrderByDescending(r => r.Passed).ThenByDescending(r => r.Backtest.TStat ?? double.NegativeInfinity).ToList(),
				baselines, note));
		}

		var trainNote = learning.Count == 0 ? $"Ваших сделок до {parts.BackTo:dd.MM.yyyy} нет: учиться не на чем." : null;
		// The count of new scans is returned both inside the result and as a separate value.
		return (new(root, examples.Count, learning.Count, examples.Count - learning.Count, impulsive,
			parts.BackTo.ToString("dd.MM.yyyy"), ranges, models.Count, Threshold, groupRows, newScans, trainNote), newScans);
	}

	private static ulong[] Known(double[] y)
	{
		// One bit per row, rounded up to whole 64-bit words. In C# a ulong shift uses only the low
		// 6 bits of k, so 1UL << k sets bit k mod 64 of word k >> 6.
		var m = new ulong[(y.Length + 63) / 64];
		for (var k = 0; k < y.Length; k++) if (!double.IsNaN(y[k])) m[k >> 6] |= 1UL << k;
		return m;
	}

	private sealed record Cond(SetupRuleCondition Rule, ulong[] Neg, ulong[] Pos);

	/// <summary>Условия, которые ловят входы трейдера и реже срабатывают в прочих местах:
	/// одиночные, пары и тройки поверх лучших пар.</summary>
	internal static List<ImitationRule> Imitate(int[] pos, int[] neg,
		(double[] Numbers, string[] Categories)[] feats, TraderLogicOptions options,
		FeatureNames? names = null, int? total = null)
	{
		// With no positives or no negatives, rates cannot be formed.
		if (pos.Length == 0 || neg.Length == 0) return new();
		var featureNames = names ?? FeatureNames.Default;
		// total can exceed pos.Length when CrossCheck counts away entries, and then it lowers the
		// caught share.
		var all = Math.Max(total ?? pos.Length, pos.Length);

		var conds = Conditions(pos, neg, feats, featureNames);
		// A rule must catch at least half the positives, rounded up, and at least MinCaught. With
		// 9 positives and MinCaught 6, need is max(6, 5) = 6.
		var need = Math.Max(options.MinCaught, (pos.Length + 1) / 2);
		var scored = new List<(Cond[] Rule, int Found, int Beside)>();
		var keys = new HashSet<string>();
		void Try(Cond[] rule)
		{
			// The key is the sorted condition texts, so the same set in another order is scored
			// only once.
			if (!keys.Add(string.Join("|", rule.Select(c => c.Rule.Text).OrderBy(x => x)))) return;
			var mine = (ulong[])rule[0].Pos.Clone();
			var neighbours = (ulong[])rule[0].Neg.Clone();
			foreach (var c in rule.Skip(1)) { SetupRules.And(mine, c.Pos); SetupRules.And(neighbours, c.Neg); }
			var found = mine.Sum(w => System.Numerics.BitOperations.PopCount(w));
			// Rules are ranked by caught share minus the share of negatives that also fire.
			if (found >= need) scored.Add((rule, found, neighbours.Sum(w => System.Numerics.BitOperations.PopCount(w))));
		}
		for (var k = 0; k < conds.Count; k++)
		{
			// Two conditions on the same feature with the same operator are never paired, and
			// triples keep that rule.
			Try([conds[k]]);
			for (var j = k + 1; j < conds.Count; j++)
				if (conds[k].Rule.Feature != conds[j].Rule.Feature ||
					conds[k].Rule.Op != conds[j].Rule.Op) Try([conds[k], conds[j]]);
		}
		// И одна тройка поверх лучших пар.
		foreach (var pair in scored.Where(r => r.Rule.Length == 2).OrderByDescending(r => (double)r.Found / all - (double)r.Beside / neg.Length)
			.Take(options.Beam).ToList())
			foreach (var c in conds)
				if (!pair.Rule.Contains(c) && pair.Rule.All(x => x.Rule.Feature != c.Rule.Feature || x.Rule.Op != c.Rule.Op))
					Try([.. pair.Rule, c]);
		// Equal scores favour fewer conditions.
		return scored.OrderByDescending(r => (double)r.Found / all - (double)r.Beside / neg.Length)
			.ThenBy(r => r.Rule.Length)
			.Select(r => new ImitationRule(r.Rule.Select(c => c.Rule).ToArray(), r.Found, all,
				Math.Round((double)r.Found / all, 4), Math.Round((double)r.Beside / neg.Length, 4))).ToList();
	}

	/// <summary>Кандидаты на условия: квантили числовых признаков по входам и самая частая
	/// категория, если она встречается хотя бы в 60% входов.</summary>
	private static List<Cond> Conditions(int[] pos, int[] neg,
		(double[] Numbers, string[] Categories)[] feats, FeatureNames names)
	{
		var conds = new List<Cond>();

		void Keep(SetupRuleCondition c)
		{
			// A condition is kept only if it fires on more than 2% and fewer than 98% of
			// negatives, so it is not nearly always on or off.
			var negMask = names.Mask(c, neg, feats);
			var found = negMask.Sum(w => System.Numerics.BitOperations.PopCount(w));
			if (found > neg.Length * 0.02 && found < neg.Length * 0.98) conds.Add(new(c, negMask, names.Mask(c, pos, feats)));
		}

		const string axis = "atr_m5";
		for (var i = 0; i < names.Numbers.Length; i++)
		{
			// The atr_m5 number is never used as a condition.
			if (names.Numbers[i] is axis) continue;
			var ys = pos.Select(k => feats[k].Numbers[i]).Where(double.IsFinite).OrderBy(x => x).ToArray();
			// Fewer than four finite values give no quantile thresholds.
			if (ys.Length < 4) continue;
			// The 20% and 80% quantiles of the entries make two one-sided bounds, each holding
			// about 80% of them.
			Keep(new(names.Numbers[i], ">=", Math.Round(SetupRules.Quantile(ys, 0.2), 3), null));
			Keep(new(names.Numbers[i], "<=", Math.Round(SetupRules.Quantile(ys, 0.8), 3), null));
		}
		for (var i = 0; i < names.Categories.Length; i++)
		{
			var common = pos.Select(k => feats[k].Categories[i]).GroupBy(x => x)
				.OrderByDescending(x => x.Count()).First();
			// The most frequent category must be non-empty and cover at least 60% of entries. Of
			// 10 entries, 6 must share it.
			if (common.Key != "" && common.Count() >= pos.Length * 0.6)
				Keep(new(names.Categories[i], "=", 0, common.Key));
		}
		return conds;
	}

	/// <summary>Перекрёстная проверка по дням: лучшее правило, найденное без дней одной части,
	/// проверяется на входах и прочих местах этой части.</summary>
	internal static ImitationCheck? CrossCheck(int[] pos, int[] neg, IReadOnlyList<ScanPlace> places,
		(double[] Numbers, string[] Categories)[] feats, TraderLogicOptions options,
		FeatureNames? names = null, IReadOnlyList<DateOnly>? away = null)
	{
		var featureNames = names ?? FeatureNames.Default;
		away ??= Array.Empty<DateOnly>();
		// Folds are contiguous runs of sorted days. With 10 days and 5 folds, i * 5 / 10 puts two
		// days in each fold.
		var days = pos.Concat(neg).Select(k => places[k].TradingDate).Distinct().OrderBy(d => d).ToArray();
		var folds = Math.Min(options.Folds, days.Length);
		// Fewer than two distinct days, or Folds under 2, give no check.
		if (folds < 2) return null;
		var fold = days.Select((d, i) => (Day: d, Fold: i * folds / days.Length)).ToDictionary(x => x.Day, x => x.Fold);

		var caught = 0;
		var tested = 0;
		long beside = 0;
		long others = 0;
		for (var q = 0; q < folds; q++)
		{
			bool InFold(int k) => fold.TryGetValue(places[k].TradingDate, out var f) && f == q;
			var trainPos = pos.Where(k => !InFold(k)).ToArray();
			var testPos = pos.Where(InFold).ToArray();
			var testNeg = neg.Where(InFold).ToArray();
			var trainNeg = neg.Where(k => !InFold(k)).ToArray();
			// Away days are counted as tested entries in their fold but can never be caught. They
			// also raise the total used for shares in the other folds.
			var awayHere = away.Count(d => fold.TryGetValue(d, out var f) && f == q);
			var best = Imitate(trainPos, trainNeg, feats,
				options with { MinCaught = FoldNeed(options.MinCaught, trainPos.Length, pos.Length) },
				featureNames, trainPos.Length + away.Count - awayHere).FirstOrDefault();
			tested += testPos.Length + awayHere;
			others += testNeg.Length;
			if (best is not null)
			{
				bool Fits(int k) => best.Conditions.All(c => featureNames.Mask(c, new[] { k }, feats)[0] != 0);
				caught += testPos.Count(Fits);
				beside += testNeg.Count(Fits);
			}
		}

		// Shares are null when nothing was tested, not zero.
		double? caughtShare = tested == 0 ? null : Math.Round((double)caught / tested, 4);
		double? besideShare = others == 0 ? null : Math.Round((double)beside / others, 4);
		return new ImitationCheck(folds, caught, tested, caughtShare, besideShare);
	}

	/// <summary>
	/// MinCaught is scaled to the training share, with a floor of 2. With 6, 32 of 40 entries gives
	/// ceil(4.8) = 5.
	/// </summary>
	public static int FoldNeed(int minCaught, int trainEntries, int allEntries) =>
		Math.Max(2, (int)Math.Ceiling((double)minCaught * trainEntries /
			Math.Max(1, allEntries)));

	internal static List<int[]> DayMovesFor(int dayCount, SetupRulesOptions options) => DayMoves(dayCount, options);

	internal static (int Up, int Counted) QuartersOf(List<int> picks, double[] y, int[] dayOf, SetupRulesOptions options) => Quarters(picks, y, dayOf, options);

	/// <summary>Перестановки дней блоками по BlockDays с фиксированным seed; день, ушедший
	/// за конец истории, получает -1.</summary>
	private static List<int[]> DayMoves(int dayCount, SetupRulesOptions options)
	{
		// The last block may be short. Days 0–6 with BlockDays 3 give three blocks; if order is
		// [2,0,1], day 0 goes to 6, days 1 and 2 to -1, and day 3 to 0.
		var blocks = (dayCount + options.BlockDays - 1) / options.BlockDays;
		// The fixed seed makes permutations, and so the chance bar, repeat from run to run.
		var random = new Random(options.Seed);
		var moves = new List<int[]>(options.Permutations);
		for (var p = 0; p < options.Permutations; p++)
		{
			var order = Enumerable.Range(0, blocks).ToArray();
			for (var k = order.Length - 1; k > 0; k--)
			{
				// Fisher–Yates shuffle of block order.
				var j = random.Next(k + 1);
				(order[k], order[j]) = (order[j], order[k]);
			}
			var map = new int[dayCount];
			for (var k = 0; k < dayCount; k++)
			{
				var to = order[k / options.BlockDays] * options.BlockDays + k % options.BlockDays;
				map[k] = to < dayCount ? to : -1;
			}
			moves.Add(map);
		}
		return moves;
	}

	/// <summary>Сколько отрезков по QuarterDays дней дали положительный средний результат
	/// и сколько отрезков вообще учтено.</summary>
	private static (int Up, int Counted) Quarters(List<int> picks, double[] y, int[] dayOf, SetupRulesOptions options)
	{
		var up = 0;
		var counted = 0;
		// Segments are consecutive runs of QuarterDays by day number, using only picks with known
		// outcomes.
		foreach (var part in picks.Where(j => !double.IsNaN(y[j])).GroupBy(j => dayOf[j] / options.QuarterDays))
		{
			var got = part.Select(j => y[j]).ToList();
			if (got.Count < options.MinQuarterTrades) continue; // горсточку сделок не считают
			counted++;
			if (got.Average() > 0) up++;
		}
		return (up, counted);
	}

}
