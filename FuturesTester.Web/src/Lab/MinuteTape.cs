/*
 * MinuteTape flattens the available days of a continuous series into parallel arrays, one index
 * per minute bar, storing prices with each day's accumulated adjustment subtracted. Open times
 * must rise strictly across the whole tape, and the binary searches rely on that order. Index
 * lookups map a bar to its day, segment and adjustment, and RawBar adds the adjustment back.
 * Periods groups bars into timeframe cells that never cross a segment and caches them per
 * timeframe. Indicators and profiles are built lazily over this same tape the first time they are
 * read.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Web.Lab;

public sealed class MinuteTape
{
    private readonly long[] _time;
    private readonly int[] _open, _high, _low, _close;
    private readonly int[] _day;
    private readonly long[] _volume;
    private readonly Lazy<TapeIndicators> _indicators;
    private readonly Lazy<VolumeProfiles> _profiles;

    public IReadOnlyList<ContractDay> Days { get; }
    public int Count => _time.Length;
    public VolumeProfiles Profiles => _profiles.Value;
    public TapeIndicators Indicators => _indicators.Value;

    public MinuteTape(ContinuousSeries series, RthWindow? rth = null)
    {
        Coin = Instrument.IsCoin(series.Root);
        Rth = rth ?? (Coin ? new RthWindow(TimeOnly.MinValue, TimeOnly.MinValue) : RthWindow.ForRoot(series.Root));
        _indicators = new Lazy<TapeIndicators>(() => new TapeIndicators(this));
        _profiles = new Lazy<VolumeProfiles>(() => new VolumeProfiles(this));
        // Only available days are kept, and _day stores indices into this filtered list.
        Days = series.Days.Where(d => d.Available).ToArray();
        int n = Days.Sum(d => d.Bars.Count);
        _time = new long[n]; _open = new int[n]; _high = new int[n]; _low = new int[n]; _close = new int[n]; _volume = new long[n]; _day = new int[n];
        int idx = 0;
        for (int d = 0; d < Days.Count; d++)
        {
            // The checked cast and the checked subtractions throw OverflowException rather than
            // wrap.
            int adjustment = checked((int)Days[d].AccumulatedAdjustmentTicks);
            foreach (var bar in Days[d].Bars)
            {
                // The check also spans day boundaries, so LastAtOrBefore can binary-search the
                // whole _time array.
                if (idx > 0 && bar.OpenTimeMs <= _time[idx - 1])
                    throw new InvalidDataException("Tape minutes must be strictly increasing");
                _time[idx] = bar.OpenTimeMs;
                // For example, an open of 5000 with adjustment 120 is stored as 4880, and RawBar
                // later adds the 120 back.
                _open[idx] = checked(bar.Open - adjustment);
                _high[idx] = checked(bar.High - adjustment);
                _low[idx] = checked(bar.Low - adjustment);
                _close[idx] = checked(bar.Close - adjustment);
                _volume[idx] = bar.Volume;
                _day[idx] = d;
                idx++;
            }
        }
    }

    public long TimeAt(int index) => _time[index];
    public ContractDay DayAt(int index) => Days[_day[index]];
    public int DayIndexAt(int index) => _day[index];
    public BaseBar BaseAt(int index) => new(_time[index], _open[index], _high[index], _low[index], _close[index], _volume[index]);
    public RthWindow Rth { get; }
    public bool Coin { get; }
    public int Segment(int index) => Days[_day[index]].Segment;
    public long Adjustment(int index) => Days[_day[index]].AccumulatedAdjustmentTicks;

    // Undoes the back-adjustment: the bar at its own contract's prices.
    public Data.Storage.Bar RawBar(int index)
    {
        int adjustment = checked((int)Adjustment(index));
        return checked(new Data.Storage.Bar(_time[index], _open[index] + adjustment, _high[index] + adjustment, _low[index] + adjustment, _close[index] + adjustment, _volume[index]));
    }

    /// <summary>Last index with _time &lt;= utcMs, or -1.</summary>
    public int LastAtOrBefore(long utcMs)
    {
        int i = Array.BinarySearch(_time, utcMs);
        // A miss returns the complement of the insertion point, so stepping back one gives the
        // last smaller time. With times [100,160,220] and utcMs 200, the search returns ~2, giving
        // 1; with utcMs 50 the result is -1.
        if (i < 0) i = ~i - 1;
        return i;
    }

    /// <summary>Last index of the latest tape day &lt;= date, or -1.</summary>
    public int LastIndexOfDate(DateOnly date)
    {
        int lo = 0, hi = _time.Length - 1, at = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            // This bisection assumes day dates never decrease along the tape.
            if (DayAt(mid).Date <= date) { at = mid; lo = mid + 1; } else hi = mid - 1;
        }
        return at;
    }

    /// <summary>First index of the segment containing index.</summary>
    public int SegmentStart(int index)
    {
        int s = Segment(index);
        int lo = 0, hi = index;
        // This is a lower-bound search over [0,index] that assumes each segment's bars are
        // contiguous.
        while (lo < hi) { int mid = (lo + hi) / 2; if (Segment(mid) == s) hi = mid; else lo = mid + 1; }
        return lo;
    }

    private readonly Dictionary<LabTimeframe, TapePeriod[]> _periods = new();

    public IReadOnlyList<TapePeriod> Periods(LabTimeframe tf)
    {
        // M1 is not cached; the view builds each bar when it is accessed.
        if (tf == LabTimeframe.M1) return new MinuteView(this);
        // The lock serialises the cache, so the first caller builds the array and later callers
        // share that same array.
        lock (_periods) return _periods.TryGetValue(tf, out var p) ? p : (_periods[tf] = BuildPeriods(tf));
    }

    public BaseBar Aggregate(int from, int to, long timeMs)
    {
        int high = int.MinValue, low = int.MaxValue;
        long volume = 0;
        for (int i = from; i <= to; i++)
        {
            high = Math.Max(high, _high[i]);
            low = Math.Min(low, _low[i]);
            volume += _volume[i];
        }
        // Open comes from the first minute and close from the last; high, low and volume span the
        // whole range.
        return new BaseBar(timeMs, _open[from], high, low, _close[to], volume);
    }

    private TapePeriod[] BuildPeriods(LabTimeframe tf)
    {
        var list = new List<TapePeriod>();
        int first = 0;
        (long Key, long OpenMs) prev = default;
        for (int i = 0; i < Count; i++)
        {
            var cur = PeriodOf(tf, i);
            if (i == 0) prev = cur;
            else if (cur.Key != prev.Key || Segment(i) != Segment(i - 1))
            {
                list.Add(new TapePeriod(prev.OpenMs, first, i - 1, Aggregate(first, i - 1, prev.OpenMs)));
                first = i;
                prev = cur;
            }
        }
        // An empty tape yields an empty array.
        if (Count > 0) list.Add(new TapePeriod(prev.OpenMs, first, Count - 1, Aggregate(first, Count - 1, prev.OpenMs)));
        return list.ToArray();
    }

    // Intraday cells are anchored at the day's session open; week cells start on
    // Monday, month cells on the 1st, both at UTC midnight.
    private (long Key, long OpenMs) PeriodOf(LabTimeframe tf, int i)
    {
        var day = Days[_day[i]];
        long sess = day.Session.OpenMs;
        // D1, W1 and any other timeframe map to 0 and take the calendar branch below.
        int minutes = tf switch { LabTimeframe.M1 => 1, LabTimeframe.M5 => 5, LabTimeframe.M15 => 15, LabTimeframe.M30 => 30, LabTimeframe.H1 => 60, LabTimeframe.H4 => 240, _ => 0 };
        if (minutes > 0)
        {
            long width = minutes * SessionCalendar.MinuteMs;
            // Cells are counted from the session open. With M15 (900000 ms) and a bar 37 minutes
            // after the open, 37/15 floors to 2, so the cell opens 30 minutes after the session
            // open.
            long open = sess + ((_time[i] - sess) / width) * width;
            return (open, open);
        }
        DateOnly start = tf switch
        {
            LabTimeframe.D1 => day.Date,
            LabTimeframe.W1 => day.Date.AddDays(-(((int)day.Date.DayOfWeek + 6) % 7)),
            _ => new DateOnly(day.Date.Year, day.Date.Month, 1),
        };
        // The key equals the open time, UTC midnight of the start date.
        long startOpen = new DateTimeOffset(start.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds();
        return (startOpen, startOpen);
    }

    private sealed class MinuteView(MinuteTape tape) : IReadOnlyList<TapePeriod>
    {
        public int Count => tape.Count;

        /// <summary>
        /// Each minute forms its own single-bar period, keyed by its own open time.
        /// </summary>
        public TapePeriod this[int i] => new(tape._time[i], i, i, tape.Aggregate(i, i, tape._time[i]));

        public IEnumerator<TapePeriod> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
