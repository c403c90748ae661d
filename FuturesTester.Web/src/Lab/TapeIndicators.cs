using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;

namespace FuturesTester.Web.Lab;

/// <summary>Step-function series over the tape: the doubled three-range median
/// (high+low) and session VWAP. A step carries from its open until the next break.</summary>
public sealed class IndicatorLine(double[] values, int[] breaks)
{
    /// <summary>Per-bar value; NaN where a range's data starts inside it or the window is outside its session.</summary>
    public double[] Values { get; } = values;

    /// <summary>First bar of each step, strictly increasing. Bars in [breaks[i], breaks[i+1]) carry Values[breaks[i]].</summary>
    public int[] Breaks { get; } = breaks;

    /// <summary>Whether a step starts in afterIndex+1..uptoIndex. O(log n).</summary>
    public bool BreakBetween(int afterIndex, int uptoIndex)
    {
        int i = Array.BinarySearch(Breaks, afterIndex + 1);
        if (i < 0) i = ~i;
        return i < Breaks.Length && Breaks[i] <= uptoIndex;
    }
}

/// <summary>Tape-owned indicator cache: every module reads the same series, so the
/// session break never drifts between modules.</summary>
public sealed class TapeIndicators(MinuteTape tape)
{
    private readonly Dictionary<MedianMode, IndicatorLine[]> _medians = [];
    private readonly Dictionary<VwapAnchor, IndicatorLine> _vwaps = [];

    /// <summary>Three lines — day, week, month — in that order.</summary>
    public IndicatorLine[] Median(MedianMode mode)
    {
        // Coin tapes have a zero-length RTH window, so every mode falls back to Globex.
        if (tape.Coin) mode = MedianMode.Globex; // no RTH session
        lock (_medians) return _medians.TryGetValue(mode, out var v) ? v : (_medians[mode] = BuildMedian(mode));
    }

    public IndicatorLine Vwap(VwapAnchor anchor)
    {
        if (tape.Coin) anchor = VwapAnchor.Cme; // continuous: no RTH session
        lock (_vwaps) return _vwaps.TryGetValue(anchor, out var v) ? v : (_vwaps[anchor] = BuildVwap(anchor));
    }

    // Each range tracks its extremes from its own anchor; a range whose data starts
    // later than its anchor plus the slack stays NaN until the next anchor.

    /// <summary>Twice-the-median value; NaN unless the range's data was alive since its window start.</summary>
    private sealed class Range(long dataStart, Func<long, long> startOf)
    {
        public long Key = long.MinValue;
        public double High = double.NaN, Low = double.NaN;
        public bool Covered;

        public void Add(long key, int high, int low)
        {
            if (key != Key)
            {
                Key = key; High = high; Low = low;
                // Coverage is decided once, on the first bar of a key: with a 2-hour slack, data
                // starting 3 hours after the anchor keeps the range NaN until the next key.
                Covered = dataStart <= startOf(key) + SlackMs;
            }
            else { if (high > High) High = high; if (low < Low) Low = low; }
        }

        /// <summary>
        /// Sum of high and low, twice the midpoint, to avoid a division.
        /// </summary>
        public double Twice => double.IsNaN(High) || !Covered ? double.NaN : High + Low;
    }

    // day, week, month — the fixed order of the lines.
    private sealed class MedianState
    {
        public readonly Range[] Globex, Rth;
        public MedianState(long dataStart, bool coin)
        {
            Range Day(Func<long, long> start) => new(dataStart, start);
            Range Month(Func<long, long> start) => new(dataStart, start);
            long KeyDay(long k) => DayStart(DateOnly.FromDayNumber((int)k), coin);
            // The middle entry is labelled day but serves the week key; it gets the day-start
            // function of that key.
            Globex = [Day(KeyDay), Day(KeyDay), Month(k => MonthStart(k, coin))];
            Rth = [Day(KeyDay), Day(KeyDay), Month(k => MonthStart(k, coin))];
        }
    }

    private IndicatorLine[] BuildMedian(MedianMode mode)
    {
        int n = tape.Count;
        var values = new[] { new double[n], new double[n], new double[n] };
        var breaks = new[] { new List<int>(), new List<int>(), new List<int>() };
        var lastStep = new long[3];
        MedianState state = null;
        int lastSeg = -1, lastDay = -1;
        long rthAt = 0, closeAt = 0;
        for (int i = 0; i < n; i++)
        {
            if (tape.Segment(i) != lastSeg)
            {
                // A new segment discards all ranges, so extremes never mix contracts; lastStep is reset
                // so its first bar starts a step.
                state = new MedianState(tape.TimeAt(i), tape.Coin);
                lastSeg = tape.Segment(i);
                Array.Fill(lastStep, long.MinValue);
            }
            var day = tape.DayAt(i);
            if (tape.DayIndexAt(i) != lastDay)
            {
                lastDay = tape.DayIndexAt(i);
                (rthAt, closeAt) = RthMs(day.Date);
            }
            var bar = tape.BaseAt(i);
            bool inRth = bar.TimeMs >= rthAt && bar.TimeMs < closeAt;
            long[] keys = [day.Date.DayNumber, WeekKey(day.Date), MonthKey(day.Date)];
            for (int r = 0; r < 3; r++)
            {
                state.Globex[r].Add(keys[r], bar.High, bar.Low);
                if (inRth) state.Rth[r].Add(keys[r], bar.High, bar.Low);
            }
            for (int r = 0; r < 3; r++)
            {
                // && binds tighter than ||, so Rth mode uses the RTH ranges even outside the
                // window; only Mix requires inRth for the day line.
                bool rth = mode == MedianMode.Rth || (mode == MedianMode.Mix && r == 0) && inRth;
                var range = rth ? state.Rth[r] : state.Globex[r];
                values[r][i] = range.Twice;
                // The step key encodes range key and RTH/Globex choice, so switching source within
                // one key also starts a new step.
                long step = range.Key * 2 + (rth ? 1 : 0);
                if (step != lastStep[r]) { breaks[r].Add(i); lastStep[r] = step; }
            }
        }
        return Enumerable.Range(0, 3).Select(r => new IndicatorLine(values[r], breaks[r].ToArray())).ToArray();
    }

    private (long Open, long Close) RthMs(DateOnly tradeDate) => tape.Coin ? (0, 0) :
        (TradingCalendar.NewYorkToUtcMs(tradeDate.ToDateTime(tape.Rth.Open)),
         TradingCalendar.NewYorkToUtcMs(tradeDate.ToDateTime(tape.Rth.Close)));

    private IndicatorLine BuildVwap(VwapAnchor anchor)
    {
        int n = tape.Count;
        var values = new double[n];
        var breaks = new List<int>();
        double sum = 0, weight = 0;
        int lastSeg = -1, lastDay = -1;
        long rthAt = 0, closeAt = 0;
        int breakKey = -1;
        for (int i = 0; i < n; i++)
        {
            int day = tape.DayIndexAt(i);
            if (tape.Segment(i) != lastSeg || day != lastDay)
            {
                lastSeg = tape.Segment(i); lastDay = day;
                (rthAt, closeAt) = RthMs(tape.DayAt(i).Date);
                // Cme resets at every day or segment change; Rth resets at the first in-window bar
                // instead.
                if (anchor == VwapAnchor.Cme) sum = weight = 0;
            }
            var bar = tape.BaseAt(i);
            if (anchor == VwapAnchor.Rth)
            {
                // Outside the window the bar is NaN and skipped, so it adds neither a break nor
                // volume.
                if (bar.TimeMs < rthAt || bar.TimeMs >= closeAt) { values[i] = double.NaN; continue; }
                if (breakKey != day) sum = weight = 0; // first RTH bar of the day restarts the accumulator
            }
            if (breakKey != day) { breaks.Add(i); breakKey = day; }
            sum += (bar.High + bar.Low + bar.Close) / 3.0 * bar.Volume;
            weight += bar.Volume;
            // A zero-volume start yields NaN until some volume arrives.
            values[i] = weight > 0 ? sum / weight : double.NaN;
        }
        return new IndicatorLine(values, breaks.ToArray());
    }

    // Day keys anchor at the session open (18:00 NY on the previous date); coin days at UTC midnight.
    private const long SlackMs = 7_200_000L; // a range counts as covered if the data starts no later than this after its anchor

    private static long DayStart(DateOnly tradeDate, bool coin) => coin
        ? new DateTimeOffset(tradeDate.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds()
        : TradingCalendar.NewYorkToUtcMs(tradeDate.AddDays(-1).ToDateTime(new TimeOnly(18, 0)));

    private static long WeekKey(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7)).DayNumber;
    private static long MonthKey(DateOnly date) => date.Year * 12L + date.Month;

    /// <summary>Start of the first trade date of a month key; outside coin, weekend days are skipped.</summary>
    private static long MonthStart(long key, bool coin)
    {
        // Inverts MonthKey: key = year*12 + month, so key-1 splits into year and a 0-based month.
        long year = Math.DivRem(key - 1, 12, out long month);
        var date = new DateOnly((int)year, (int)month + 1, 1);
        while (!coin && date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) date = date.AddDays(1);
        return DayStart(date, coin);
    }
}
