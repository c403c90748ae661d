using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>
/// One place that replaces stored minutes <i>with a stated reason</i> and
/// nothing else: the store is never written without saying why.
/// </summary>
public static class BarCorrection
{
	/// <summary>
	/// Replaces every stored minute inside the trading days for which the cache
	/// holds a different, consistent value, and appends a correction note to
	/// <c>corrections.log</c> in the backup folder.
	///
	/// <paramref name="takeCache"/>, when given, decides for each disagreeing
	/// minute whether the cache's value is taken; otherwise the cache always
	/// wins. When <paramref name="exactly"/> is given and the number of minutes
	/// to replace differs from it, the run is refused and nothing is written.
	///
	/// The backup and the note go down before the store is written, so an
	/// interrupted run leaves either nothing changed or the evidence. When there
	/// is nothing to write no backup appears, but the run is still logged.
	/// </summary>
	public static BarCorrectionResult ReplaceWithCache(
		MwContractFolder folder, Instrument instrument, DataStore store,
		DateOnly fromTradingDate, DateOnly toTradingDate, string backupDir, string reason,
		Func<Bar, Bar, bool>? takeCache = null, int? exactly = null)
	{
		if (toTradingDate < fromTradingDate) { throw new ArgumentException("Last date precedes first date"); }
		if (string.IsNullOrWhiteSpace(reason))
		{
			throw new ArgumentException("A correction needs a stated reason", nameof(reason));
		}
		var storePath = store.BarPath(folder.Source, folder.Contract);
		if (!File.Exists(storePath)) { throw new FileNotFoundException("No stored minutes to correct", storePath); }

		var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
		var result = new BarCorrectionResult
		{
			BackupPath = Path.Combine(backupDir, $"{folder.Source.ToLowerInvariant()}-{folder.Contract}-bars-{stamp}.m1"),
			LogPath = Path.Combine(backupDir, "corrections.log"),
		};

		// Keyed by open time, so each cached minute finds its stored counterpart in one lookup and
		// a replacement overwrites in place.
		var stored = BarFile.Read(storePath).ToDictionary(b => b.OpenTimeMs);
		foreach (var (start, file) in MwCache.BarFiles(folder))
		{
			// Each cache file is read whole and decoded from its own start time; the trailing
			// argument is passed as shown.
			var block = MwBarFileReader.Read(AtomicFile.ReadAllBytes(file), start, 1).Bars;
				foreach (var mwBar in block)
				{
				// Range is judged by trading date, not calendar date, so an evening minute belongs
				// to the next session's day.
				var day = TradingCalendar.TradingDate(mwBar.OpenTimeMs);
				if (day < fromTradingDate || day > toTradingDate) { continue; }
				// A price that does not land on the instrument's tick grid cannot be stored as
				// ticks; such minutes are skipped, not rounded.
				if (!instrument.TryToTicks(mwBar.Open, out var open) || !instrument.TryToTicks(mwBar.High, out var high)
					|| !instrument.TryToTicks(mwBar.Low, out var low) || !instrument.TryToTicks(mwBar.Close, out var close))
				{
					continue;
				}
				// Volume must be a whole, positive number that fits an int, otherwise the cast
				// below would truncate or overflow.
				if (!float.IsFinite(mwBar.Volume) || MathF.Round(mwBar.Volume) != mwBar.Volume
					|| mwBar.Volume <= 0 || mwBar.Volume > int.MaxValue)
				{
					continue;
				}
				var cachedMinute = new Bar(
					mwBar.OpenTimeMs, open, high, low, close, (int)mwBar.Volume);
				if (!cachedMinute.IsConsistent) { continue; }
				result.CachedMinutesInRange++;
				// Minutes the store lacks are counted but never added: this method only replaces,
				// it does not extend history.
				if (!stored.TryGetValue(cachedMinute.OpenTimeMs, out var storedMinute)) { result.MissingInStorage++; continue; }
				if (storedMinute == cachedMinute) { result.Identical++; continue; }
				// Without a decider every differing minute is taken; with one, a false answer
				// keeps the stored minute untouched.
				if (takeCache is not null && !takeCache(storedMinute, cachedMinute)) { result.KeptStored++; continue; }
				stored[cachedMinute.OpenTimeMs] = cachedMinute;
				result.Replaced++;
				result.Changes.Add(new BarConflict(storedMinute, cachedMinute));
			}
		}

		// A required count that does not match refuses the whole run, even when some minutes would
		// have been replaced.
		result.Refused = exactly is { } required && result.Replaced != required;
		var write = result.Replaced > 0 && !result.Refused;
		Directory.CreateDirectory(backupDir);
		// The backup is copied before the store is rewritten; a second run within the same
		// millisecond would collide on the name and throw.
		if (write) { File.Copy(storePath, result.BackupPath); }
		// The note is written even for refused or empty runs, so every attempt leaves a trace.
		using (var log = File.AppendText(result.LogPath))
		{
			log.WriteLine(
				$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {folder.Source}/{folder.Contract} " +
				$"{fromTradingDate:yyyy-MM-dd}..{toTradingDate:yyyy-MM-dd} replaced={(result.Refused ? 0 : result.Replaced)} " +
				$"identical={result.Identical} missing={result.MissingInStorage} backup={(write ? result.BackupPath : "none")} " +
				$"reason={reason}" +
				(result.Refused ? $" REFUSED: {result.Replaced} of {exactly} required minutes matched, nothing written" : ""));
			// Per-minute detail is logged only when the store is actually about to change.
			if (write)
			{
				foreach (var change in result.Changes)
				{
					log.WriteLine(
						$"  {change.Stored.OpenTimeMs} stored {change.Stored.Open}/{change.Stored.High}/{change.Stored.Low}/{change.Stored.Close}/{change.Stored.Volume} -> cache {change.Cache.Open}/{change.Cache.High}/{change.Cache.Low}/{change.Cache.Close}/{change.Cache.Volume}");
				}
			}
		}

		// Written last, after backup and note; sorted because dictionary order is not guaranteed.
		if (write) { BarFile.Write(storePath, stored.Values.OrderBy(b => b.OpenTimeMs).ToList()); }
		return result;
	}

	/// <summary>
	/// A <c>takeCache</c> decision based on the day's ticks: the cache is taken
	/// when its Open+Close drift from the minute the ticks build is not larger
	/// than the stored minute's. A tie keeps the cache. A stored minute the
	/// ticks do not cover is never corrected: there is nothing to judge
	/// between. Each day's tick file is read once and remembered.
	/// </summary>
	public static Func<Bar, Bar, bool> CloserToTicks(MwContractFolder folder, DataStore store)
	{
		// Caches a missing tick file as null too, so a day without ticks is not probed again for
		// each minute.
		var days = new Dictionary<DateOnly, Tick[]?>();
		return (stored, cache) =>
		{
			// The day comes from the stored minute; both bars share the same open time.
			var day = TradingCalendar.TradingDate(stored.OpenTimeMs);
			if (!days.TryGetValue(day, out var ticks))
			{
				var path = store.TickPath(folder.Source, folder.Contract, day);
				days[day] = ticks = File.Exists(path) ? TickFile.Read(path) : null;
			}
			var truth = ticks is null ? null : ConflictAudit.Minute(ticks, stored.OpenTimeMs);
			if (truth is null)
			{
				return false;
			}
			return CacheCloser(stored, cache, truth.Value);
		};
	}

	/// <summary>
	/// True when the cache's drift from the tick-built minute, summed over Open
	/// and Close, is not larger than the stored minute's. High and Low are not
	/// compared.
	/// </summary>
	public static bool CacheCloser(Bar stored, Bar cache, Bar ticks)
	{
		// Example: ticks O/C 100/104, stored 101/104, cache 100/105: both drift 1, so the tie
		// takes the cache.
		var storedDrift = Math.Abs(stored.Open - ticks.Open) + Math.Abs(stored.Close - ticks.Close);
		var cacheDrift = Math.Abs(cache.Open - ticks.Open) + Math.Abs(cache.Close - ticks.Close);
		return cacheDrift <= storedDrift;
	}
}
