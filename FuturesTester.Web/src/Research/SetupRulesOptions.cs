namespace FuturesTester.Web.Research;

/// <summary>
/// SetupRules result. Needed is the minimum number of examples the search asks for;
/// Enough says whether that many were available.
/// </summary>
public sealed record SetupRulesResult(
	int Examples,
	int Needed,
	bool Enough,
	IReadOnlyList<string> Sides,
	int Variants,
	double? ChanceBar,
	IReadOnlyList<SetupBaseline> Baselines,
	IReadOnlyList<SetupRule> Rules,
	IReadOnlyList<string> Parts,
	string? Note,
	int Later = 0,
	int Unknown = 0,
	string? LearnTo = null);

/// <summary>Search settings.</summary>
public sealed record SetupRulesOptions(
	int Needed = 30,
	int Permutations = 200,
	int MinTrades = 30,
	int MinForwardTrades = 15,
	int Beam = 40,
	int Keep = 20,
	int Seed = 2026,
	// length of a block of trading days for the block permutation
	int BlockDays = 20,
	// the way the sample is cut into its quarters
	int QuarterDays = 60,
	// how few trades a quarter may hold before it counts against a rule
	int MinQuarterTrades = 5,
	int MinQuarters = 3);

/// <summary>
/// Three inclusive date ranges that follow each other without overlap, so no trading day falls in
/// two parts.
/// </summary>
public sealed record HistoryParts(
	DateOnly BackFrom, DateOnly BackTo,
	DateOnly ForwardFrom, DateOnly ForwardTo,
	DateOnly FinalFrom, DateOnly FinalTo)
{
	/// <summary>
	/// Splits the distinct trading days, in order, into back (the first 60%),
	/// forward (the next 20%) and final (the rest).
	/// </summary>
	public static HistoryParts Of(IEnumerable<DateOnly> tradingDays)
	{
		// Duplicates are dropped before the cut so a repeated day cannot shift the percentages,
		// and sorting keeps every part in time order.
		var days = tradingDays.Distinct().OrderBy(d => d).ToArray();
		// At five days the cut gives 3, 1 and 1 days, so no part is empty.
		if (days.Length < 5) throw new ArgumentException("Too little history to split");
		// Casting truncates toward zero: with 10 days, back is days 0–5, forward 6–7 and final
		// 8–9.
		var back = (int)(days.Length * 0.6);		// back: it builds the candidates
		var forward = (int)(days.Length * 0.8);		// forward: it confirms the walk
		return new HistoryParts(
			days[0],		days[back - 1],
			days[back],		days[forward - 1],
			days[forward],	days[^1]);
	}
}
