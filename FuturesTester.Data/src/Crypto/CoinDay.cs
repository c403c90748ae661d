using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/// <summary>One day of one market's bars, with the step size and where it came from, whether the day came
/// from the exchange, and the open times (epoch milliseconds) of its quiet minutes.</summary>
public sealed record CoinDay(DateOnly Date, Bar[] Bars, int StepUnits, StepSource StepFrom, bool FromExchange, long[] QuietMinutesMs)
{
	/// <summary>
	/// The count always equals the number of recorded quiet open times, so the two never disagree.
	/// </summary>
	public int QuietMinutes => QuietMinutesMs.Length;
}
