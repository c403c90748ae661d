using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Statistics.Strategies;

/// <summary>
/// Levels from the bars closed so far: the range midpoints of the trading day (from 18:00 ET the
/// prior evening — <see cref="TradingCalendar"/>), the ISO week and the month, and the session
/// VWAP, restarted whenever the session date changes.
/// <para>
/// Prices are kept net of the accumulated adjustment and reported with the current one added
/// back. A period is <b>covered</b> when the data started no later than <see cref="SlackMs"/>
/// after the period's start; an uncovered period, or one with no bar yet, reports NaN.
/// </para>
/// </summary>
public sealed class SessionLines : IClosedBarObserver
{
    // How late after a period's start the data may begin and still count the period as covered.
    private const long SlackMs = 2 * 3600 * 1000;

    // ── The three range lanes ───────────────────────────────────────────────────────────────
    private int? _segment;
    /// <summary>
    /// This is the open time of the first bar in the current segment. Coverage is judged against
    /// it.
    /// </summary>
    private long _dataStart;
    /// <summary>
    /// The latest adjustment, which Value adds back to stored net prices.
    /// </summary>
    private long _adjustment;

    private readonly Range[] _ranges =
    [
        new(startOf: k => DayStart(System.DateOnly.FromDayNumber((int)k))),

        new(startOf: k => DayStart(System.DateOnly.FromDayNumber((int)k))),

        new(startOf: MonthStart), // keyed by year * 12 + month
    ];

    /// <summary>
    /// Twice is High + Low, so halving it gives the midpoint. NaN passes through Value unchanged.
    /// </summary>
    public double MedianDay => Value(_ranges[0].Twice / 2);
    public double MedianWeek => Value(_ranges[1].Twice / 2);
    public double MedianMonth => Value(_ranges[2].Twice / 2);

    // ── The VWAP ────────────────────────────────────────────────────────────────────────────
    private DateOnly? _vwapDay;
    private double _sumPv;
    private double _sumV;

    public double Vwap => Value(_sumV > 0 ? _sumPv / _sumV : double.NaN);

    // Test harness seed — strategies feed through OnBarClosed.
    public void Add(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
        => OnBarClosed(bar, session, segment, accumulatedAdjustmentTicks);

    public void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
    {
        if (_segment != segment)
        {
            // A lane switch is a cold restart — every range and the VWAP start over.
            _segment = segment;
            // Periods that began before this bar count as covered only if their start lies within
            // SlackMs before it.
            _dataStart = bar.OpenTimeMs;
            foreach (var r in _ranges)
            {
                // A key of long.MinValue never equals a real key, so the next Add starts a fresh
                // period.
                r.Key = long.MinValue;
                r.High = r.Low = double.NaN;
                r.Covered = false;
            }
            // A null date always differs from the session date, so the VWAP sums reset on this
            // bar.
            _vwapDay = null;
        }

        // Reported values follow the newest adjustment, while the stored prices stay net.
        _adjustment = accumulatedAdjustmentTicks;

        // Prices net of the accumulated adjustment; Value adds the current one back.
        double high = bar.High - accumulatedAdjustmentTicks;
        double low = bar.Low - accumulatedAdjustmentTicks;
        double close = bar.Close - accumulatedAdjustmentTicks;
        var day = session.Date;
        // These are a day number, the day number of that week's Monday, and year * 12 + month.
        // Each lane's startOf decodes its own key.
        var keys = new[] { day.DayNumber, WeekKey(day), MonthKey(day) };

        for (var i = 0; i < _ranges.Length; i++)
            _ranges[i].Add(keys[i], high, low, _dataStart);

        if (_vwapDay != day)
        {
            // New session date: the VWAP restarts.
            _vwapDay = day;
            _sumPv = _sumV = 0;
        }

        // Each bar contributes its typical price (H + L + C) / 3 weighted by volume.
        _sumPv += (high + low + close) / 3d * bar.Volume;
        _sumV += bar.Volume;
    }

    private double Value(double baseTicks)
        => double.IsNaN(baseTicks) ? double.NaN : baseTicks + _adjustment;

    // ── Keys ────────────────────────────────────────────────────────────────────────────────
    private static long DayStart(DateOnly tradeDate)
        => TradingCalendar.NewYorkToUtcMs(tradeDate.AddDays(-1).ToDateTime(new TimeOnly(18, 0)));

    /// <summary>
    /// (DayOfWeek + 6) % 7 counts days since Monday, mapping Monday to 0 and Sunday to 6. The key
    /// is therefore the Monday of the ISO week.
    /// </summary>
    private static long WeekKey(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7)).DayNumber;
    private static long MonthKey(DateOnly date) => date.Year * 12L + date.Month;

    private static long MonthStart(long key)
    {
        // This inverts MonthKey. For example, for 2024-03 the key is 24291, and 24290 / 12 gives
        // 2024 with a remainder of 2, so the month is 3.
        var year = Math.DivRem(key - 1, 12, out var remainder);
        var day = new DateOnly((int)year, (int)remainder + 1, 1);
        while (day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) day = day.AddDays(1); // the month's first weekday
        // The month's range begins at 18:00 ET on the evening before its first weekday.
        return DayStart(day);
    }

    private sealed class Range(Func<long, long> startOf)
    {
        public long Key = long.MinValue;
        public double High = double.NaN;
        public double Low = double.NaN;
        public bool Covered;

        public void Add(long key, double high, double low, long dataStart)
        {
            if (key != Key)
            {
                Key = key;
                High = high;
                Low = low;
                // Coverage is fixed when a period opens and is not revisited as later bars arrive.
                Covered = dataStart <= startOf(key) + SlackMs;
                return;
            }

            if (high > High) High = high;
            if (low < Low) Low = low;
        }

        // High + Low of the period, twice its midpoint. NaN while the period has no bar, and
        // NaN for an uncovered period.
        public double Twice => !double.IsNaN(High) && Covered ? High + Low : double.NaN;
    }
}
