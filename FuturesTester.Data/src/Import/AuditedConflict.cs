using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>
/// One disagreeing minute with the evidence for <c>--closer-to-ticks</c>:
/// what the store holds, what the cache holds, the tick-built
/// minute when the day's ticks cover it (null when they don't), and each
/// value's drift from that minute summed over Open and Close — the pair the
/// correction's own rule compares, so the audit can be read as the rule's
/// verdict before it fires. Without ticks nothing is decided, whatever the
/// distances say.
/// </summary>
public sealed record AuditedConflict(
	DateOnly Date,
	Bar Stored,
	Bar Cache,
	Bar? FromTicks,
	int StoredDistance,
	int CacheDistance)
{
	/// <summary>Which side is closer to the tick-built minute, or nothing is known.</summary>
	public string Closer => FromTicks is null ? "no ticks"
		: CacheDistance < StoredDistance ? "cache"
		: StoredDistance < CacheDistance ? "stored" : "same";
}
