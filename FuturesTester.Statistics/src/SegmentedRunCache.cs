using System.Collections.Concurrent;
using FuturesTester.Engine.Contracts;
using FuturesTester.Levels;

namespace FuturesTester.Statistics;

/// <summary>Session-scoped memoization for the self-segmentation searches, which
/// otherwise rebuild the same continuous series and the same levels service
/// pre-roll for every region. Both values are read-only after construction:
/// the series is immutable and LevelsService queries are lookups that change
/// no state. Thread-safe, so the searches parallelise.</summary>
public sealed class SegmentedRunCache
{
    private readonly ConcurrentDictionary<string, Lazy<ContinuousSeries>> _series = new();
    private readonly ConcurrentDictionary<DateOnly, Lazy<(LevelsService, DateOnly?)>> _warm = new();

    private int _seriesBuilt;
    private int _warmBuilt;

    public int SeriesBuilt => Volatile.Read(ref _seriesBuilt);
    public int WarmBuilt => Volatile.Read(ref _warmBuilt);

    public ContinuousSeries Series(string key, Func<ContinuousSeries> build) =>
        _series.GetOrAdd(key, _ => new Lazy<ContinuousSeries>(() =>
        {
            Interlocked.Increment(ref _seriesBuilt);
            return build();
        })).Value;

    /// <summary>A private clone per call: the service caches lazily behind an
    /// internal lock, so sharing one instance across threads would serialise
    /// every query; the clone still starts warm (regions carry their own
    /// pre-roll from firstDate, so keying on firstDate loses nothing).</summary>
    public (LevelsService Levels, DateOnly? NoTradeThrough) Warm(
        DateOnly firstDate, Func<(LevelsService, DateOnly?)> build)
    {
        // The Lazy wrapper gives the same once-per-firstDate build as Series. A build that throws
        // stays cached in the Lazy and is rethrown on every later call for that date.
        var warm = _warm.GetOrAdd(firstDate, _ => new Lazy<(LevelsService, DateOnly?)>(() =>
        {
            Interlocked.Increment(ref _warmBuilt);
            return build();
        })).Value;
        // Only the service is cloned. The no-trade date is a value type, so returning it directly
        // is enough.
        return (warm.Item1.Clone(), warm.Item2);
    }
}
