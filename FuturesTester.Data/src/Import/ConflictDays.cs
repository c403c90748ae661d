using FuturesTester.Data.Calendar;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>
///     Groups audited bar conflicts between stored and cached bars by trading day, with the tolerances used to
///     judge them.
/// </summary>
public static class ConflictDays
{
    /// <summary>The share of the larger volume two volume counts may differ by.</summary>
    public const double ReshuffleVolumeShare = 0.002;

    /// <summary>
    /// The lower bound in ticks on the volume tolerance, so small volumes can still differ by this
    /// much.
    /// </summary>
    public const long ReshuffleVolumeFloor = 2;

    /// <summary>Multiplier on the cache distance in <see cref="StoredDistanceLimit" />.</summary>
    public const long StoredDistanceTimes = 3;

    /// <summary>Allowance per minute in <see cref="StoredDistanceLimit" />.</summary>
    public const long StoredDistancePerMinute = 5;

    /// <summary>
    /// The slack in ticks, summed over open and close, by which the stored bar may be further than
    /// the cached bar before it counts as worse.
    /// </summary>
    public const int EdgeSlackTicks = 2;

    /// <summary>
    ///     How far two volume counts may differ: the larger of <see cref="ReshuffleVolumeFloor" /> ticks or
    ///     <see cref="ReshuffleVolumeShare" /> of the larger volume.
    /// </summary>
    public static long VolumeTolerance(long a, long b)
    {
        // The share only rises above the floor once the larger volume reaches 1500, since 1500 *
        // 0.002 = 3; at 1000 it gives 2, which equals the floor.
        return Math.Max(ReshuffleVolumeFloor, (long)Math.Floor(Math.Max(a, b) * ReshuffleVolumeShare));
    }

    /// <summary>Whether two volume counts could resolve to the same stored history; see <see cref="VolumeTolerance" />.</summary>
    public static bool Within(long a, long b)
    {
        // The test is symmetric in its two arguments, because the tolerance is taken from the
        // larger volume.
        return Math.Abs(a - b) <= VolumeTolerance(a, b);
    }

    /// <summary>
    ///     How far a stored file may drift: three times the cache distance plus five per minute.
    /// </summary>
    public static long StoredDistanceLimit(long cacheDistance, int minutes)
    {
        // For example, a cache distance of 4 over 10 minutes allows 3 * 4 + 5 * 10 = 62.
        return StoredDistanceTimes * cacheDistance + StoredDistancePerMinute * minutes;
    }

    /// <summary>
    ///     Whether the stored bar is further from the tick-built bar, on open and close, than the cached bar is,
    ///     beyond <see cref="EdgeSlackTicks" />. A conflict without a tick-built bar counts as worse.
    /// </summary>
    public static bool EdgeWorse(AuditedConflict c)
    {
        if (c.FromTicks is not { } t)
        {
            return true;
        }

        // Each side sums the open and close distances, so one large miss on a single edge can
        // outweigh a match on the other.
        return Math.Abs(c.Stored.Open - t.Open) + Math.Abs(c.Stored.Close - t.Close)
               > Math.Abs(c.Cache.Open - t.Open) + Math.Abs(c.Cache.Close - t.Close) + EdgeSlackTicks;
    }

    /// <summary>
    ///     The days a cache diff would delete, with what each stands to lose.
    /// </summary>
    public static IReadOnlyList<ConflictDay> Of(IEnumerable<AuditedConflict> conflicts,
        BarImportResult import)
    {
        // Counts the added timestamps per trading day, so that days with no additions get 0 from
        // GetValueOrDefault.
        var added = import.AddedInsideStored
            .GroupBy(TradingCalendar.TradingDate)
            .ToDictionary(g => g.Key, g => g.Count());
        return conflicts
            .GroupBy(c => c.Date)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var withTicks = g.Where(c => c.FromTicks != null).ToList();
                // Tick totals are only given when every conflict of the day has a tick-built bar,
                // so that partial sums are never reported as a whole day.
                var ticks = withTicks.Count == g.Count()
                    ? new TickCheck(withTicks.Sum(c => c.FromTicks!.Value.Volume),
                        withTicks.Sum(c => c.StoredDistance), withTicks.Sum(c => c.CacheDistance))
                    : null;
                return new ConflictDay(
                    g.Key,
                    g.Count(),
                    g.Sum(c => c.Stored.Volume),
                    g.Sum(c => c.Cache.Volume),
                    g.Max(c => c.Stored.High),
                    g.Max(c => c.Cache.High),
                    g.Min(c => c.Stored.Low),
                    g.Min(c => c.Cache.Low),
                    added.GetValueOrDefault(g.Key),
                    g.Count(c => import.EdgeChanged.Contains(c.Stored.OpenTimeMs) && EdgeWorse(c)),
                    ticks,
                    withTicks.Count > 0 && ticks == null,
                    Fingerprint(g.Select(c => c.Cache)));
            })
            .ToList();
    }

    /// <summary>
    ///     Fingerprint of cached bar data: FNV-1a over each bar's fields in time order, folded to 32 bits.
    /// </summary>
    public static string Fingerprint(IEnumerable<Bar> cache)
    {
        // The 64-bit FNV-1a offset basis; the multiplier used below is the 64-bit FNV prime.
        var h = 0xcbf29ce484222325UL;
        // Sorting by time makes the fingerprint independent of the input order.
        foreach (var b in cache.OrderBy(b => b.OpenTimeMs))
        {
            foreach (long v in new[] { b.OpenTimeMs, b.Open, b.High, b.Low, b.Close, b.Volume })
            {
                h ^= unchecked((ulong)v);
                h *= 0x100000001B3UL;
            }
        }

        // XORs the high half into the low half, then prints 8 lowercase hex digits.
        return unchecked((uint)(h ^ (h >> 32))).ToString("x8");
    }
}
