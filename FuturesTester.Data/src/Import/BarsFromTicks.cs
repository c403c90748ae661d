using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>
/// Continues the stored minutes of a contract with minutes built from its own
/// tick files. Stretches of at least <see cref="GapMinutes"/> session minutes
/// without trades are reported in the log, never filled.
/// </summary>

public static class BarsFromTicks
{
	private const long MinuteMs = 60000L;
	public const int GapMinutes = 30;

	/// <summary>
	/// Builds the minutes after the last stored one from the tick file of the
	/// last stored trading day and every later tick file of the same contract:
	/// Open from the first tick, High/Low/Close from its ticks, Volume as the
	/// sum of their sizes. The newest minute built may still have been building
	/// when the ticks stopped — it is reported, never written. A backup and a
	/// note in <c>corrections.log</c> go down before the store is written.
	/// </summary>
	public static BarsFromTicksResult Fill(
		string source, ContractSymbol contract, DataStore store, string backupDir, string reason)
	{
		if (string.IsNullOrWhiteSpace(reason))
		{
			throw new ArgumentException("Building minutes from ticks needs a stated reason", nameof(reason));
		}
		var barPath = store.BarPath(source, contract);
		if (!File.Exists(barPath)) { throw new FileNotFoundException("No stored minutes: the ticks only continue a stored history", barPath); }
		var existing = BarFile.Read(barPath);
		if (existing.Length == 0) { throw new InvalidDataException($"{barPath}: no stored minutes"); }
		// Bars are taken as sorted, so the last one is the newest stored minute.
		var lastStored = existing[^1].OpenTimeMs;

		var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
		var result = new BarsFromTicksResult
		{
			BackupPath = Path.Combine(backupDir, $"{source.ToLowerInvariant()}-{contract}-bars-{stamp}.m1"),
			LogPath = Path.Combine(backupDir, "corrections.log"),
			LastStoredBefore = lastStored,
		};

		// The tick folder is derived from the path of one day's tick file; all days of the
		// contract are assumed to share it.
		var symbolDir = Path.GetDirectoryName(store.TickPath(source, contract, TradingCalendar.TradingDate(lastStored)))!;
		// The last stored day is read again because its later ticks can still continue the
		// history.
		var fromDay = TradingCalendar.TradingDate(lastStored);
		var files = Directory.Exists(symbolDir)
			? Directory.EnumerateFiles(symbolDir, "*.t1.gz")
				.Select(f =>
				{
					var name = Path.GetFileName(f);
					// Files whose first ten characters are not a date are ignored rather than
					// failing the run.
					return (path: f, day: name.Length >= 10 && DateOnly.TryParseExact(name[..10], "yyyy-MM-dd", out var d) ? (DateOnly?)d : null);
				})
				.Where(x => x.day is not null && x.day.Value >= fromDay)
				.OrderBy(x => x.day)
				.ToList()
			: new List<(string path, DateOnly? day)>();

		var minutes = new List<Bar>();
		foreach (var (path, _) in files)
		{
			var ticks = TickFile.Read(path);
			result.DaysRead++;
			Bar? current = null;
			foreach (var tick in ticks)
			{
				// Floors to the minute: a tick at 90,500 ms opens the minute at 60,000 ms.
				var minute = tick.TimeMs / MinuteMs * MinuteMs;
				// Ticks inside or before the last stored minute are already covered by the store.
				if (minute <= lastStored) { continue; }
				// Ticks must move forward across files and within a file; any step back aborts
				// before anything is written.
				if ((minutes.Count > 0 && minute <= minutes[^1].OpenTimeMs)
					|| (current is { } last && minute < last.OpenTimeMs))
				{
					throw new InvalidDataException($"{Path.GetFileName(path)}: a tick at {tick.TimeMs} goes back in time — nothing written");
				}
				result.TicksUsed++;
				if (current is { } growing && growing.OpenTimeMs == minute)
				{
					current = growing with
					{
						High = Math.Max(growing.High, tick.Price), Low = Math.Min(growing.Low, tick.Price),
						Close = tick.Price, Volume = growing.Volume + tick.Size,
					};
				}
				else
				{
					if (current is { } finished) { minutes.Add(finished); }
					current = new Bar(minute, tick.Price, tick.Price, tick.Price, tick.Price, tick.Size);
				}
			}
			// Each file's last minute is closed here; the next file starts a fresh minute.
			if (current is { } last_) { minutes.Add(last_); }
		}

		foreach (var bar in minutes)
		{
			// Every built minute is checked before any write, so one bad bar leaves the store
			// unchanged.
			if (!bar.IsConsistent || bar.Volume <= 0 || bar.Volume > int.MaxValue)
			{
				throw new InvalidDataException($"Minute {bar.OpenTimeMs} built from ticks is not a bar: {bar}");
			}
		}

		// The newest minute may still have been building when the ticks
		// stopped: it is reported and left out.
		if (minutes.Count > 0)
		{
			var newest = minutes[^1];
			result.DroppedLast = newest.OpenTimeMs;
			// Only the newest minute overall is dropped; each earlier file's final minute is kept
			// as complete.
			minutes.RemoveAt(minutes.Count - 1);
		}
		var added = minutes;

		result.Added = added.Count;
		if (added.Count > 0)
		{
			result.FirstAdded = added[0].OpenTimeMs;
			result.LastAdded = added[^1].OpenTimeMs;
			var previous = lastStored;
			foreach (var bar in added)
			{
				// Example: previous 10:00, next bar 10:45 gives empty minutes 10:01 to 10:44, 44
				// in all before break exclusion.
				var from = previous + MinuteMs;
				var to = bar.OpenTimeMs - MinuteMs;
				if (to >= from)
				{
					long market = 0;
					for (var ms = from; ms <= to; ms += MinuteMs)
					{
						// Minutes in the daily break are not trading time and do not count toward
						// a gap.
						if (!TradingCalendar.IsInDailyBreak(ms)) { market++; }
					}
					if (market >= GapMinutes) { result.Gaps.Add((from, to, market)); }
				}
				previous = bar.OpenTimeMs;
			}
		}

		Directory.CreateDirectory(backupDir);
		// Backup precedes the store write; the note below is logged even when nothing is added.
		if (result.Written) { File.Copy(barPath, result.BackupPath); }
		using (var log = File.AppendText(result.LogPath))
		{
			log.WriteLine(
				$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {source}/{contract} bars-from-ticks after {Ny(lastStored)} NY: added={result.Added}" +
				(result.Written ? $" {Ny(result.FirstAdded!.Value)}..{Ny(result.LastAdded!.Value)} NY, ticks={result.TicksUsed}" : "") +
				(result.DroppedLast is { } d ? $", last minute {Ny(d)} left out (the ticks stopped inside it)" : "") +
				$" gaps={result.Gaps.Count} backup={(result.Written ? result.BackupPath : "none")} reason={reason}" +
				" — way back: correct-bars --from/--to over these days, without --closer-to-ticks (D-161)");
			foreach (var (from, to, market) in result.Gaps)
			{
				log.WriteLine($"  no trades {Ny(from)}..{Ny(to)} NY ({market} min of session)");
			}
		}

		if (result.Written)
		{
			// New minutes all follow the last stored one, so appending keeps the file in time
			// order.
			BarFile.Write(barPath, Enumerable.Concat(existing, added).ToArray());
		}
		return result;
	}

	public static string Ny(long utcMs) => TradingCalendar.ToNewYork(utcMs).ToString("yyyy-MM-dd HH:mm");
}
