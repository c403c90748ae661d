namespace FuturesTester.Data.Crypto;

/// <summary>The extremes of the mark price for a minute (USDT).</summary>
public readonly record struct MarkMinute(decimal High, decimal Low);

/// <summary>The minute history of the mark price, looked up by the open time of a minute.</summary>
public sealed class MarkSeries
{
    /// <summary>
    /// The three arrays are kept in parallel by index, and _times stays strictly ascending for the
    /// binary search.
    /// </summary>
    private readonly long[] _times;
    private readonly long[] _high;
    private readonly long[] _low;

    public MarkSeries(IReadOnlyList<CryptoBar> bars)
    {
        _times = new long[bars.Count];
        _high = new long[bars.Count];
        _low = new long[bars.Count];
        for (int i = 0; i < bars.Count; i++)
        {
            // Duplicate or backward open times are rejected, because BinarySearch needs unique
            // sorted keys.
            if (i > 0 && bars[i].OpenTimeMs <= bars[i - 1].OpenTimeMs)
                throw new ArgumentException("mark minutes not in order");
            (_times[i], _high[i], _low[i]) = (bars[i].OpenTimeMs, bars[i].High, bars[i].Low);
        }
    }

    public static MarkSeries Load(CryptoStore store, string symbol, DateOnly from, DateOnly to) =>
        new(store.ReadMarkMinutes(symbol, from, to));

    public int Count => _times.Length;

    public MarkMinute? At(long openMs)
    {
        // Only an exact minute open time matches; a moment inside a minute returns null.
        int idx = Array.BinarySearch(_times, openMs);
        // Prices are stored as integers scaled by 10^8; for example, 6512345000000 becomes
        // 65123.45.
        return idx < 0 ? null : new MarkMinute(_high[idx] / (decimal)Fixed8.One, _low[idx] / (decimal)Fixed8.One);
    }
}
