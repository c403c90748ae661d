using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>
/// One disagreeing minute with the evidence for <c>--closer-to-ticks</c>:
/// what the store holds, what the cache holds, the tick-built
/// minute when the day's ticks cover it (null when they don't), and each
/// value's drift from that minute summed over High, Low, Close and Volume
/// (<c>ConflictAudit.Distance</c>). The correction's per-minute rule
/// (<c>BarCorrection.CacheCloser</c>) compares Open and Close instead, so the
/// two can disagree. Without ticks nothing is decided, whatever the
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
