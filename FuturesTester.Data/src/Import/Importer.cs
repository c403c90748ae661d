using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>
/// Converts MotiveWave caches into this system's format, day by day. Bars merge by open minute.
/// Ticks are replaced one UTC hour at a time, and only by a version of that hour that holds more
/// ticks than the stored one.
/// </summary>
public static class Importer
{
    // --- Bars ----------------------------------------------------------------

    /// <summary>
    /// Merges a contract's decodable bar caches into its stored bars for that contract and writes
    /// the result.
    /// <list type="bullet">
    /// <item>New minute -> added. Identical minute -> no change.</item>
    /// <item>A zero-volume bar (a settlement marker) is never stored and never conflicts; only
    /// genuine bars carry volume.</item>
    /// <item>Differing minute -> left alone and recorded, except in the stored contract's LAST
    /// minute, where the cache overwrites.</item>
    /// </list>
    /// </summary>
    public static BarImportResult ImportBars(MwContractFolder folder, Instrument instrument, DataStore store)
    {
        var result = new BarImportResult { Folder = folder };
        // Merge fills the result as it goes; only the returned list is written, and nothing is
        // written when it is empty, so an existing file is never replaced by an empty one.
        var merged = Merge(folder, instrument, store, result);
        if (merged.Count > 0)
            Storage.BarFile.Write(store.BarPath(folder.Source, folder.Contract), merged);
        result.BarsStored = merged.Count;
        return result;
    }

    /// <summary>
    /// Dry run of the same merge: decode everything and compare against storage without touching a
    /// file. Nothing is imported by this.
    /// </summary>
    public static BarImportResult CompareBars(MwContractFolder folder, Instrument instrument, DataStore store)
    {
        var result = new BarImportResult { Folder = folder };
        result.BarsStored = Merge(folder, instrument, store, result).Count;
        return result;
    }

    private static List<Bar> Merge(MwContractFolder folder, Instrument instrument,
                                    DataStore store, BarImportResult result)
    {
        string path = store.BarPath(folder.Source, folder.Contract);
        // Stored bars that are inconsistent or have zero volume are dropped on read, so the next
        // write removes them from the file as well.
        var stored = File.Exists(path)
            ? BarFile.Read(path).Where(IsTradeBar).ToDictionary(b => b.OpenTimeMs)
            : new Dictionary<long, Bar>();
        // lastStored is the latest stored minute before any cache is read, so bars added during
        // this merge never move it; long.MinValue on an empty store means no minute can match it
        // and nothing counts as filling a gap.
        long lastStored = stored.Count > 0 ? stored.Keys.Max() : long.MinValue;

        foreach (var (firstMinute, file) in MwCache.BarFiles(folder))
        {
            MwBarFile cache;
            try
            {
                cache = MwBarFileReader.Read(AtomicFile.ReadAllBytes(file), firstMinute);
            }
            catch (NotSupportedException ex)
            {
                // A format version that is not mapped: reported, and the stored bars for this
                // contract stay untouched.
                result.FilesUnsupported.Add($"{Path.GetFileName(file)}: {ex.Message}");
                continue;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                result.FileErrors.Add($"{Path.GetFileName(file)}: {ex.Message}");
                continue;
            }

            result.FilesRead++;
            foreach (var bar in cache.Bars)
            {
                result.BarsDecoded++;
                // All four prices must land on the instrument's tick grid, otherwise the bar is
                // rejected whole rather than rounded.
                if (!instrument.TryToTicks(bar.Open, out int o) || !instrument.TryToTicks(bar.High, out int h)
                    || !instrument.TryToTicks(bar.Low, out int l) || !instrument.TryToTicks(bar.Close, out int c))
                {
                    result.RejectedOffGrid++;
                    continue;
                }
                // The int.MaxValue check keeps the cast below from overflowing; MathF.Round
                // equality rejects any fractional volume such as 12.5.
                if (!float.IsFinite(bar.Volume) || bar.Volume < 0f || bar.Volume != MathF.Round(bar.Volume)
                    || bar.Volume > int.MaxValue)
                {
                    // A fractional or out-of-range volume is reported, not guessed.
                    result.RejectedVolume++;
                    continue;
                }
                var incoming = new Bar(bar.OpenTimeMs, o, h, l, c, (int)bar.Volume);
                if (!incoming.IsConsistent)
                {
                    result.RejectedInconsistent++;
                    continue;
                }
                if (incoming.Volume == 0)
                {
                    // A settlement marker. It carries a price but no observation, and storing one
                    // would let it win a later bar's volume check.
                    result.SettlementMarkers++;
                    continue;
                }

                if (!stored.TryGetValue(incoming.OpenTimeMs, out var existing))
                {
                    // Added. A minute before the stored last minute fills a gap and is recorded.
                    stored[incoming.OpenTimeMs] = incoming;
                    if (incoming.OpenTimeMs < lastStored) result.AddedInsideStored.Add(incoming.OpenTimeMs);
                    continue;
                }
                // Record equality compares all six fields, so a bar with one differing field falls
                // through to the last-minute or conflict path.
                if (existing == incoming) continue; // Already there.

                // Only the single minute equal to lastStored is overwritten; every other differing
                // minute keeps the stored bar.
                if (incoming.OpenTimeMs == lastStored)
                {
                    // The stored contract's own last minute may still have been in progress, so
                    // the cache's version replaces it.
                    stored[incoming.OpenTimeMs] = incoming;
                    result.UpdatedLastMinute++;
                }
                else
                {
                    // Never silently: a conflicting bar is a finding and is left for the repair
                    // to decide.
                    result.Conflicts.Add(new BarConflict(existing, incoming));
                }
            }
        }

        // Edges are measured on the merged set, so a bar added in this run can become a day's
        // first or last bar.
        MarkEdges(stored, instrument, result);
        return stored.Values.OrderBy(b => b.OpenTimeMs).ToList();
    }

    /// <summary>
    /// Conflicts that touch a day's first bar, its last bar, or a regular-session open or the
    /// minute before the regular-session close are tallied separately, and only when the incoming
    /// bar actually differs in open or close price. Reported, never dropped.
    /// </summary>
    private static void MarkEdges(Dictionary<long, Bar> merged, Instrument instrument, BarImportResult result)
    {
        if (result.Conflicts.Count == 0) return;
        // Only days holding a conflict get their first and last minute computed, which keeps the
        // scan over merged keys to those days.
        var touchedDays = result.Conflicts.Select(c => TradingCalendar.TradingDate(c.Stored.OpenTimeMs)).ToHashSet();
        var firstLast = new Dictionary<DateOnly, (long First, long Last)>();
        foreach (long t in merged.Keys)
        {
            DateOnly d = TradingCalendar.TradingDate(t);
            if (!touchedDays.Contains(d)) continue;
            firstLast[d] = firstLast.TryGetValue(d, out var fl)
                ? (Math.Min(fl.First, t), Math.Max(fl.Last, t))
                : (t, t);
        }
        // The minute before the regular close is the edge, for example 15:59 when RthClose is
        // 16:00, both in New York local time.
        var lastRthMinute = instrument.RthClose.AddMinutes(-1);

        foreach (var conflict in result.Conflicts)
        {
            long t = conflict.Stored.OpenTimeMs;
            // The indexer cannot throw: every conflict's minute is also a key in merged, so its
            // trading day was filled in above.
            var fl = firstLast[TradingCalendar.TradingDate(t)];
            var local = TimeOnly.FromDateTime(TradingCalendar.ToNewYork(t));
            bool edge = t == fl.First || t == fl.Last
                        || local == instrument.RthOpen || local == lastRthMinute;
            if (!edge) continue;
            if (conflict.Stored.Open == conflict.Cache.Open
                && conflict.Stored.Close == conflict.Cache.Close)
                continue; // Same price at the edge, not a finding.
            result.EdgeChanged.Add(t);
        }
    }

    private static bool IsTradeBar(Bar b) => b.IsConsistent && b.Volume > 0;

    // --- Ticks ---------------------------------------------------------------

    /// <summary>
    /// Merges a contract's decodable tick hours into its stored day files. A stored hour is left
    /// alone unless this cache holds <em>strictly more</em> ticks for it, the larger version of an
    /// hour being taken as the more complete one. Smaller and equal versions are left alone.
    /// </summary>
    public static TickImportResult ImportTicks(MwContractFolder folder, Instrument instrument, DataStore store)
    {
        var result = new TickImportResult { Folder = folder };
        var scan = MwCache.ScanTickHours(folder);
        result.Errors.AddRange(scan.Errors);

        // Ticks are grouped by the trading day of their hour, and each group reads and writes one
        // stored day file.
        foreach (var day in scan.Hours.GroupBy(h => TradingCalendar.TradingDate(h.HourMs)))
        {
            string path = store.TickPath(folder.Source, folder.Contract, day.Key);
            Dictionary<long, List<Tick>> stored;
            try
            {
                stored = File.Exists(path)
                    ? TickFile.Read(path).GroupBy(t => HourOf(t.TimeMs)).ToDictionary(g => g.Key, g => g.ToList())
                    : new Dictionary<long, List<Tick>>();
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                // A damaged day file is surfaced and left entirely untouched.
                result.Errors.Add($"stored {Path.GetFileName(path)}: {ex.Message} — day left untouched");
                continue;
            }

            bool dayChanged = false;
            foreach (var hour in day)
            {
                var best = BestVersion(hour, instrument, result);
                if (best is null || best.Count == 0) continue;

                int storedCount = stored.TryGetValue(hour.HourMs, out var prev) ? prev.Count : 0;
                // A strictly greater count wins; with equal counts the stored ticks stay even when
                // their contents differ.
                if (best.Count > storedCount)
                {
                    if (storedCount == 0) result.HoursAdded++; else result.HoursGrown++;
                    stored[hour.HourMs] = best;
                    dayChanged = true;
                }
                else if (best.Count < storedCount)
                {
                    result.HoursKeptStored++; // A narrower version is never a reason to shrink.
                }
                // Equal counts: the existing data stays.
            }

            // A day with no grown or added hour is never rewritten, so its file keeps its bytes
            // and timestamp.
            if (!dayChanged)
            {
                result.DaysUnchanged++;
                continue;
            }

            // Hours in time order; each hour's ticks keep their own order.
            var merged = stored.OrderBy(kv => kv.Key).SelectMany(kv => kv.Value).ToList();
            TickFile.Write(path, merged);
            result.DaysWritten++;
            result.TicksInWrittenDays += merged.Count;
        }
        return result;
    }

    /// <summary>
    /// Integer division floors to the UTC hour for non-negative times, for example 7_250_000 gives
    /// 7_200_000.
    /// </summary>
    private static long HourOf(long timeMs) => timeMs / 3_600_000L * 3_600_000L;

    /// <summary>
    /// The version of an hour that decoded whole and has the most ticks. Hours whose versions
    /// differ in count go to the report. The winning version's drop counts are what the result
    /// records.
    /// </summary>
    private static List<Tick>? BestVersion(MwTickHourVersions hour, Instrument instrument, TickImportResult result)
    {
        List<Tick>? best = null;
        Counters bestDrops = default;
        var distinctCounts = new HashSet<int>();
        foreach (var version in hour.Versions)
        {
            MwTickFile mw;
            try
            {
                mw = MwTickFileReader.Read(version.Load(), hour.HourMs);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                result.Errors.Add($"{version.Describe()}: {ex.Message}");
                continue;
            }
            result.HoursRead++;

            (List<Tick> ticks, Counters drops) = Convert(mw, instrument);
            // The raw decoded count is recorded before conversion drops anything, so versions that
            // differ only in rejected ticks still count as differing.
            distinctCounts.Add(mw.Ticks.Count);
            // The converted count decides, and the first version wins a tie.
            if (best is null || ticks.Count > best.Count)
            {
                best = ticks;
                bestDrops = drops;
            }
        }
        // An hour counts once however many of its versions disagree.
        if (distinctCounts.Count > 1) result.HoursWithDifferingVersions++;
        if (best is not null)
        {
            result.RejectedOffGrid += bestDrops.OffGrid;
            result.RejectedSize += bestDrops.Size;
            result.MissingQuote += bestDrops.MissingQuote;
            result.BadQuoteSize += bestDrops.BadQuoteSize;
            result.CrossedQuote += bestDrops.Crossed;
        }
        return best;
    }

    private record struct Counters(long OffGrid, long Size, long MissingQuote, long BadQuoteSize, long Crossed);

    private static (List<Tick> Ticks, Counters Drops) Convert(MwTickFile mw, Instrument instrument)
    {
        var ticks = new List<Tick>(mw.Ticks.Count);
        long offGrid = 0, size = 0, missing = 0, badSizes = 0, crossed = 0;

        foreach (var t in mw.Ticks)
        {
            if (!instrument.TryToTicks(t.Price, out int price)) { offGrid++; continue; }
            if (t.Size <= 0) { size++; continue; }

            bool validBid = instrument.TryToTicks(t.Bid, out int bid) && bid > 0;
            bool validAsk = instrument.TryToTicks(t.Ask, out int ask) && ask > 0;
            // A side missing its quote is stored as zero while a valid other side is kept;
            // crossing is checked only when both sides are present.
            if (!validBid || !validAsk) { missing++; bid = validBid ? bid : 0; ask = validAsk ? ask : 0; }
            else if (bid >= ask) crossed++;

            int bidSize = t.BidSize, askSize = t.AskSize;
            // Negative sizes are clamped to zero, and the tick is still kept.
            if (bidSize < 0 || askSize < 0) { badSizes++; bidSize = Math.Max(bidSize, 0); askSize = Math.Max(askSize, 0); }

            // A missing quote is stored as zero; it is never invented from the trade price.
            ticks.Add(new Tick(t.TimeMs, price, t.Size, bid, ask, bidSize, askSize, t.Side));
        }
        return (ticks, new Counters(offGrid, size, missing, badSizes, crossed));
    }
}
