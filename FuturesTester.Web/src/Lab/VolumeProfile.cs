using FuturesTester.Data.Calendar;

namespace FuturesTester.Web.Lab;

/// <summary>Rows are bins of BinTicks canvas ticks, counted upward from FromTicks.</summary>
public sealed record VolumeProfile(int FromTicks, int BinTicks, double[] Volumes, int PocRow, int ValRow, int VahRow);

public sealed class VolumeProfiles(MinuteTape tape)
{
    public const double ValueAreaShare = 0.70;
    private readonly Dictionary<(ProfileKind Kind, int First, int Last), VolumeProfile> _closed = [];
    private const int MaxKept = 20_000;

    public static int BinTicks(ProfileKind kind) => kind switch
    {
        ProfileKind.Hour => 4,
        ProfileKind.Day => 8,
        ProfileKind.Week => 20,
        _ => 40,
    };

    /// <summary>Closed periods never change, so they cache; the still-open cell
    /// (finished=false) always recomputes over its grown range.</summary>
    public VolumeProfile Build(ProfileKind kind, int first, int last, bool finished)
    {
        if (finished)
        {
            // Only finished cells are looked up, keyed by kind and exact index range.
            lock (_closed)
                if (_closed.TryGetValue((kind, first, last), out var hit)) return hit;
        }
        // Coin tapes size bins from price; others use the fixed tick count per kind.
        var p = Compute(tape.Coin ? CoinBin(kind, first, last) : BinTicks(kind), first, last);
        if (finished)
        {
            lock (_closed)
            {
                // When full the whole cache is dropped rather than evicting single entries.
                if (_closed.Count >= MaxKept) _closed.Clear();
                _closed[(kind, first, last)] = p;
            }
        }
        return p;
    }

    public const int MaxRows = 600;

    /// <summary>One bin size for a whole cell: a share of the price, rounded to
    /// 1-2-5 and coarsened until the cell's span fits in MaxRows.</summary>
    internal int CoinBin(ProfileKind kind, int first, int last)
    {
        double factor = kind switch { ProfileKind.Hour => 0.0001, ProfileKind.Day => 0.0002, ProfileKind.Week => 0.0005, _ => 0.001 };
        int low = int.MaxValue, high = int.MinValue;
        for (int i = first; i <= last; i++)
        {
            var b = tape.BaseAt(i);
            low = Math.Min(low, b.Low);
            high = Math.Max(high, b.High);
        }
        // Rounded up to 1-2-5 so adjacent timeframes share rows.
        static long Round(long x) { for (long s = 1; ; s *= 10) foreach (long m in new long[] { 1, 2, 5 }) if (m * s >= x) return m * s; }
        // Example: close 60000 with Day factor 0.0002 gives 12, rounded up to 20 ticks per row.
        long bin = Round(Math.Max(1, (long)Math.Ceiling(Math.Abs(tape.BaseAt(first).Close) * factor)));
        while ((high - (long)low) / bin + 1 > MaxRows) bin = Round(bin + 1); // coarser until the ceiling fits
        return (int)Math.Min(bin, int.MaxValue);
    }

    private VolumeProfile Compute(int bin, int first, int last)
    {
        int low = int.MaxValue, high = int.MinValue;
        for (int i = first; i <= last; i++)
        {
            var b = tape.BaseAt(i);
            low = Math.Min(low, b.Low);
            high = Math.Max(high, b.High);
        }
        // Floor division keeps rows aligned for negative adjusted prices: -3 with bin 4 goes to
        // row -1, start -4.
        int from = FloorDiv(low, bin) * bin;
        var volumes = new double[FloorDiv(high, bin) - FloorDiv(low, bin) + 1];
        for (int i = first; i <= last; i++)
        {
            var b = tape.BaseAt(i);
            int lo = FloorDiv(b.Low, bin) - FloorDiv(low, bin);
            int hi = FloorDiv(b.High, bin) - FloorDiv(low, bin);
            // Each bar's volume splits evenly across the rows it touches: 90 lots over 3 rows adds
            // 30 to each.
            double perRow = (double)b.Volume / (hi - lo + 1); // volume spreads over the bar's range — no tick data
            for (int row = lo; row <= hi; row++) volumes[row] += perRow;
        }
        var (poc, val, vah) = ValueArea(volumes);
        return new VolumeProfile(from, bin, volumes, poc, val, vah);
    }

    private static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

    /// <summary>POC is the heaviest row, ties going to the row nearest the middle; then
    /// each step adds the heavier of the 2-row windows above/below until the area
    /// holds ValueAreaShare of the volume.</summary>
    public static (int Poc, int Val, int Vah) ValueArea(double[] volumes)
    {
        int n = volumes.Length;
        double center = (n - 1) / 2.0;
        int poc = 0;
        for (int i = 1; i < n; i++)
            if (volumes[i] > volumes[poc] || (volumes[i] == volumes[poc] && Math.Abs(i - center) < Math.Abs(poc - center))) poc = i;
        double target = volumes.Sum(v => v) * ValueAreaShare;
        double acc = volumes[poc];
        int lo = poc, hi = poc;
        // Stops at 70% of total volume or when both edges are reached; an all-zero profile returns
        // poc for all three.
        while (acc < target && (lo > 0 || hi < n - 1))
        {
            double upper = hi < n - 1 ? volumes[hi + 1] + (hi + 2 < n ? volumes[hi + 2] : 0) : -1;
            double lower = lo > 0 ? volumes[lo - 1] + (lo - 2 >= 0 ? volumes[lo - 2] : 0) : -1;
            // Ties go upward, and a one-row remainder at the edge is clamped to the last row.
            if (upper >= lower) { acc += upper; hi = Math.Min(n - 1, hi + 2); } else { acc += lower; lo = Math.Max(0, lo - 2); }
        }
        return (poc, lo, hi);
    }
}
