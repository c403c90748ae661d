namespace FuturesTester.Data.Import;

/// <summary>
/// What one run of <see cref="BarsFromTicks.Fill"/> did: the minutes it added,
/// the ticks and days it read, the minute it left out and the gaps it found.
/// </summary>
public sealed class BarsFromTicksResult
{
	public required string BackupPath { get; init; }
	public required string LogPath { get; init; }
	/// <summary>
	/// Open time in UTC milliseconds of the newest stored minute before the run.
	/// </summary>
	public long LastStoredBefore { get; set; }
	public int Added { get; set; }
	public long? FirstAdded { get; set; }
	public long? LastAdded { get; set; }
	/// <summary>
	/// Counts only ticks after the last stored minute, including those of the minute left out.
	/// </summary>
	public long TicksUsed { get; set; }
	public int DaysRead { get; set; }
	/// <summary>
	/// Open time of the minute built but not written, or null when no minute was built.
	/// </summary>
	public long? DroppedLast { get; set; }

	/// <summary>True when at least one minute was added to the store.</summary>
	public bool Written => Added > 0;

	/// <summary>Stretches without trades: first and last empty minute, and how many of them are in session.</summary>
	public List<(long From, long To, long MarketMinutes)> Gaps { get; } = new();
}
