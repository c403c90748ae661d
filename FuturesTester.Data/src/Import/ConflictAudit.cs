namespace FuturesTester.Data.Import;

using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;

/// Every conflict of one contract set, each audited against the stored ticks.
public sealed record ContractConflicts(
    MwContractFolder Folder,
    IReadOnlyList<AuditedConflict> Conflicts,
    BarImportResult Import);

public static class ConflictAudit
{
    /// Every held contract version that disagrees with the store — the raw list the audit scans.
    public static IReadOnlyList<ContractConflicts> Run(
        Instrument instrument, DataStore store, MwCache cache)
    {
        var all = new List<ContractConflicts>();
        foreach (var folder in cache.FindContracts(instrument.Root))
        {
            var import = Importer.CompareBars(folder, instrument, store);
            if (import.Conflicts.Count == 0) continue;

            all.Add(new ContractConflicts(folder,
                Audit(folder, import.Conflicts, store), import));
        }
        return all;
    }

    /// The audited form of an import's conflicts: the ticks of each stored day, read once.
    public static IReadOnlyList<AuditedConflict> Audit(
        MwContractFolder folder, IEnumerable<BarConflict> conflicts, DataStore? store)
    {
        var ticks = new Dictionary<DateOnly, Tick[]?>();
        var audited = new List<AuditedConflict>();
        foreach (var conflict in conflicts)
        {
            // The day is the trading date of the stored bar's open, so every conflict on one
            // session shares one tick read even across midnight.
            var day = TradingCalendar.TradingDate(conflict.Stored.OpenTimeMs);
            // A day with no tick file is cached as null too, so a missing file is probed only once
            // per day.
            if (!ticks.TryGetValue(day, out var dayTicks))
            {
                var path = store?.TickPath(folder.Source, folder.Contract, day);
                dayTicks = path is not null && File.Exists(path) ? TickFile.Read(path) : null;
                ticks[day] = dayTicks;
            }

            // Without ticks there is no rebuilt minute, and both distances are reported as 0
            // rather than as a measured agreement.
            Bar? built = dayTicks is not null
                ? Minute(dayTicks, conflict.Stored.OpenTimeMs) : null;
            audited.Add(new AuditedConflict(day, conflict.Stored, conflict.Cache, built,
                built.HasValue ? Distance(conflict.Stored, built.Value) : 0,
                built.HasValue ? Distance(conflict.Cache, built.Value) : 0));
        }
        return audited;
    }

    /// The ticks of one minute: open and close from the first and the last of them.
    public static Bar? Minute(IReadOnlyList<Tick> ticks, long openMs)
    {
        // High and low start at the extremes so the first tick in the minute replaces them; they
        // are only meaningful when found is set.
        int open = 0, high = int.MinValue, low = int.MaxValue, close = 0;
        long volume = 0;
        var found = false;
        foreach (var tick in ticks)
        {
            // The minute is half-open: a tick at exactly openMs + 60000 belongs to the next bar.
            if (tick.TimeMs < openMs || tick.TimeMs >= openMs + 60_000) continue;
            // Ticks are taken in list order, so open and close are the first and last in sequence,
            // not by time.
            if (!found) open = tick.Price;
            found = true;
            high = Math.Max(high, tick.Price);
            low = Math.Min(low, tick.Price);
            close = tick.Price;
            volume += tick.Size;
        }
        // Summed sizes can exceed the bar's int volume, so they are clamped rather than wrapped.
        return found ? new Bar(openMs, open, high, low, close, (int)Math.Min(volume, int.MaxValue)) : null;
    }

    /// How far a version's high, low, close and volume lie off the minute ticks build: absolute ticks.
    public static int Distance(Bar version, Bar ticks) =>
        Math.Abs(version.High - ticks.High) + Math.Abs(version.Low - ticks.Low)
        + Math.Abs(version.Close - ticks.Close) + (int)Math.Abs(version.Volume - ticks.Volume);
}

/// One of a contract's days with disagreeing versions, and where it stands between them.
/// A day is a candidate for the reshuffle when the two versions agree on high, low and the
/// day's volume, and refuses once anything on the day points the other way: tick data that
/// keeps the store, differing extremes, minutes a version has and the store lacks, the
/// session edges unchecked.
public sealed record ConflictDay(
    DateOnly Date, int Minutes, long StoredVolume, long CacheVolume,
    int StoredHigh, int CacheHigh, int StoredLow, int CacheLow,
    int AddedMinutes = 0, int EdgeWorse = 0, TickCheck? Ticks = null,
    bool PartlyTicked = false, string Fingerprint = "")
{
    /// <summary>
    /// Every listed reason blocks the reshuffle; an empty list is the only way to qualify.
    /// </summary>
    public bool IsReshuffle => NotReshuffleBecause.Count == 0;

    /// The reasons why a day is not a reshuffle — plain language for the display.
    public IReadOnlyList<string> NotReshuffleBecause
    {
        get
        {
            var reasons = new List<string>();
            if (StoredHigh != CacheHigh) reasons.Add("другой максимум");
            if (StoredLow != CacheLow) reasons.Add("другой минимум");
            // Volume is compared with tolerance through ConflictDays.Within, while high and low
            // must match exactly.
            if (!ConflictDays.Within(StoredVolume, CacheVolume)) reasons.Add("объём кэша другой");
            if (AddedMinutes > 0) reasons.Add("кэш добавил минуты в сохранённый день");
            if (EdgeWorse > 0) reasons.Add("открытие/закрытие на краю сессии хуже кэша по тикам или без тиков");
            if (PartlyTicked) reasons.Add("тики только у части минут");
            // Tick checks only apply when the whole day was ticked; a partly ticked day is refused
            // by PartlyTicked instead.
            if (Ticks is { } ticks)
            {
                if (!ConflictDays.Within(StoredVolume, ticks.Volume)) reasons.Add("сохранённый объём не сходится с тиками");
                // The stored version's limit grows from the cache's distance and the minute count,
                // so it is judged relative to the cache, not absolutely.
                if (ticks.StoredDistance > ConflictDays.StoredDistanceLimit(ticks.CacheDistance, Minutes))
                    reasons.Add("сохранённая версия далеко от тиков");
            }
            return reasons;
        }
    }

    /// <summary>
    /// The fingerprint is appended even when empty, leaving a bare "#".
    /// </summary>
    public string Describe() =>
        $"{Date:yyyy-MM-dd}: {Minutes} conflicting minutes, volume {StoredVolume} stored / {CacheVolume} cache, " +
        $"high {StoredHigh} / {CacheHigh}, low {StoredLow} / {CacheLow}" +
        (AddedMinutes > 0 ? $", {AddedMinutes} minutes added inside the stored day" : "") +
        (EdgeWorse > 0 ? $", {EdgeWorse} session-edge minutes worse or unchecked" : "") +
        (Ticks is { } ticks
            ? $", ticks volume {ticks.Volume}, distance stored {ticks.StoredDistance} / cache {ticks.CacheDistance}"
            : PartlyTicked ? ", ticks for part of the minutes" : ", no ticks") +
        ", cache version #" + Fingerprint;
}

/// A day's ticks rebuilt to bars, compared against the two versions: how close each
/// comes to the numbers the ticks build.
public sealed record TickCheck(long Volume, long StoredDistance, long CacheDistance);
