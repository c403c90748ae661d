/*
 * Builds daily candles from closed session bars and, on request, reports price levels from the
 * highs and lows of up to 252 completed days, 104 completed weeks and 24 completed months, plus
 * the current day's extremes. A level is kept only while later candles have crossed it no more
 * often than the options allow. AddClosedBar extends the active day and moves it into history when
 * the session date changes. It also shifts history on adjustments and clears it on segment
 * changes. Each history change bumps _version, which Snapshot compares to decide whether its
 * cached candidates can be reused.
 */
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Levels;

internal readonly record struct LevelCandidate(LevelPeriod Period, LevelKind Kind, int PriceTicks, DateOnly CandleDate, int BodyBreakthroughs, int WickTouches);

public sealed class LevelsService : IClosedBarObserver
{
    private readonly SessionCalendar _calendar;
    private readonly List<PeriodCandle> _completedDays = [];
    private int _completedDailyCandles;
    private PeriodCandle? _activeDay;
    private TradingSession? _activeSession;
    private long? _lastBarMs;
    private int? _segment;
    private long _adjustmentTicks;
    /// <summary>
    /// Growth of the active day does not bump this, because candidates depend only on completed
    /// days and the active date.
    /// </summary>
    private int _version;
    private int _cachedVersion = -1;
    private LevelOptions? _cachedOptions;
    private IReadOnlyList<LevelCandidate> _cachedCandidates = [];
    private int _cachedDailyHistory;
    private int _cachedWeeklyHistory;
    private int _cachedMonthlyHistory;

    public LevelsService(SessionCalendar? calendar = null) => _calendar = calendar ?? new();

    public LevelsService Clone()
    {
        // The candidate list is shared by reference but is only ever replaced, never mutated, and
        // the day list is copied below so the two instances evolve separately.
        var clone = new LevelsService(_calendar)
        {
            _completedDailyCandles = _completedDailyCandles,
            _activeDay = _activeDay,
            _activeSession = _activeSession,
            _lastBarMs = _lastBarMs,
            _segment = _segment,
            _adjustmentTicks = _adjustmentTicks,
            _version = _version,
            _cachedVersion = _cachedVersion,
            _cachedOptions = _cachedOptions,
            _cachedCandidates = _cachedCandidates,
            _cachedDailyHistory = _cachedDailyHistory,
            _cachedWeeklyHistory = _cachedWeeklyHistory,
            _cachedMonthlyHistory = _cachedMonthlyHistory
        };
        clone._completedDays.AddRange(_completedDays);
        return clone;
    }

    public void AddClosedBar(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
    {
        if (!bar.IsConsistent || bar.Volume <= 0 || bar.Low <= 0 || !SessionCalendar.Contains(session, bar.OpenTimeMs))
            throw new InvalidDataException("Level bar is invalid or outside its CME session");
        if (_lastBarMs is { } last && bar.OpenTimeMs <= last) throw new InvalidDataException("Level bars must be strictly increasing");
        // A segment change discards all history, but _lastBarMs is kept, so timestamps must still
        // increase across the change.
        if (_segment is { } current && current != segment)
        {
            _completedDays.Clear();
            _completedDailyCandles = 0;
            _activeDay = null;
            _activeSession = null;
            _version++;
        }

        // An adjustment change becomes a price shift only within the same segment; on the first
        // bar or after a reset, the new total is just recorded.
        if (_segment is { } sameSegment && sameSegment == segment)
        {
            if (_adjustmentTicks != accumulatedAdjustmentTicks)
            {
                unchecked
                {
                    // The difference must fit in an int or the cast throws; going from 20 to 8
                    // accumulated ticks shifts every stored candle by -12.
                    int delta = checked((int)(accumulatedAdjustmentTicks - _adjustmentTicks));
                    for (int i = 0; i < _completedDays.Count; i++) _completedDays[i] = _completedDays[i].Shift(delta);
                    if (_activeDay is { } active) _activeDay = active.Shift(delta);
                }
                _adjustmentTicks = accumulatedAdjustmentTicks;
                _version++;
            }
        }
        else _adjustmentTicks = accumulatedAdjustmentTicks;
        // A session with a new date completes the active day, which is always set together with
        // _activeSession and so is non-null here.
        if (_activeSession is { } day && day.Date != session.Date)
        {
            _completedDays.Add(_activeDay!.Value);
            _completedDailyCandles++;
            _activeDay = null;
            _activeSession = null;
            _version++;
        }
        if (_activeDay is { } d) _activeDay = d.Extend(bar);
        else { _activeDay = new PeriodCandle(session.Date, bar.Open, bar.High, bar.Low, bar.Close); _activeSession = session; }
        _segment = segment;
        _lastBarMs = bar.OpenTimeMs;
    }

    public void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks) =>
        AddClosedBar(bar, session, segment, accumulatedAdjustmentTicks);

    public LevelSnapshot Snapshot(LevelOptions options)
    {
        options.Validate();
        if (_activeDay is not { } active || _lastBarMs is not { } asOfBarMs) throw new InvalidOperationException("No closed bar is available for levels");
        // Candidates are rebuilt only when history or options change, while the range filter below
        // runs on every call because it depends on the latest close.
        if (_cachedVersion != _version || _cachedOptions != options)
        {
            _cachedCandidates = BuildCandidates(_completedDays, active.Date, options);
            _cachedDailyHistory = _completedDays.TakeLast(252).Count();
            // The weekly and monthly counts leave out the period holding the active day, since it
            // is unfinished.
            _cachedWeeklyHistory = Aggregate(_completedDays, WeekStart).Where(x => x.Date < WeekStart(active.Date)).TakeLast(104).Count();
            _cachedMonthlyHistory = Aggregate(_completedDays, MonthStart).Where(x => x.Date < MonthStart(active.Date)).TakeLast(24).Count();
            _cachedVersion = _version;
            _cachedOptions = options;
        }
        var close = active.Close;
        var levels = new List<PriceLevel>();
        foreach (var c in _cachedCandidates)
        {
            if (!InRange(c.PriceTicks, close, options.SearchDepthPercent)) continue;
            int body = c.BodyBreakthroughs, wick = c.WickTouches;
            // A level with no body breaks and no wick touches is Unbroken, and any allowed touch
            // makes it BrokenOnce.
            levels.Add(new(c.Period, c.Kind, c.PriceTicks, c.CandleDate, body == 0 && wick == 0 ? LevelBreakStatus.Unbroken : LevelBreakStatus.BrokenOnce, body, wick, Distance(c.PriceTicks, close), false, false));
        }
        // The active day's high is added only when it is above the close, not already a level at
        // that exact price, and within search depth; the low below follows the same rule.
        if (active.High > close && !levels.Any(x => x.PriceTicks == active.High) && InRange(active.High, close, options.SearchDepthPercent))
            levels.Add(new(LevelPeriod.Daily, LevelKind.High, active.High, active.Date, LevelBreakStatus.Unbroken, 0, 0, Distance(active.High, close), true, false));
        if (active.Low < close && !levels.Any(x => x.PriceTicks == active.Low) && InRange(active.Low, close, options.SearchDepthPercent))
            levels.Add(new(LevelPeriod.Daily, LevelKind.Low, active.Low, active.Date, LevelBreakStatus.Unbroken, 0, 0, Distance(active.Low, close), true, false));
        if (options.MergeTicks is { } merge) levels = Merge(levels, merge);
        return new(active.Date, asOfBarMs, levels.OrderBy(x => x.Period).ThenBy(x => x.Kind).ThenBy(x => x.DistancePercent).ThenBy(x => x.CandleDate).ToArray(), _completedDailyCandles,
            _completedDailyCandles >= options.MinimumCompletedDailyCandles, _cachedDailyHistory, _cachedWeeklyHistory, _cachedMonthlyHistory);
    }

    /// <summary>
    /// Walks levels in Period, Kind, exclusion-flag and date order. A level within ticks of a kept
    /// level of the same kind is dropped unless its Period compares greater, in which case it
    /// replaces that one. With 2 ticks, a high at 4001 replaces a kept high at 4000 only if its
    /// Period is greater.
    /// </summary>
    public static List<PriceLevel> Merge(IEnumerable<PriceLevel> levels, int ticks)
    {
        var output = new List<PriceLevel>();
        foreach (var level in levels.OrderBy(x => x.Period).ThenBy(x => x.Kind).ThenBy(x => x.ExcludeFromTrading).ThenBy(x => x.CandleDate))
        {
            var existing = output.FindIndex(x => x.Kind == level.Kind && Math.Abs((long)x.PriceTicks - level.PriceTicks) <= ticks);
            if (existing >= 0)
            {
                if (output[existing].Period >= level.Period) continue;
                output.RemoveAt(existing);
            }
            output.Add(level);
        }
        return output;
    }

    private static IReadOnlyList<LevelCandidate> BuildCandidates(IReadOnlyList<PeriodCandle> days, DateOnly activeDate, LevelOptions options)
    {
        // Weekly and monthly candles are rolled up from all completed days, not just the last 252,
        // before their own limits apply.
        var output = new List<LevelCandidate>(Find(days.TakeLast(252).ToArray(), LevelPeriod.Daily, options));
        var weekly = Aggregate(days, WeekStart).Where(x => x.Date < WeekStart(activeDate)).TakeLast(104).ToArray();
        var monthly = Aggregate(days, MonthStart).Where(x => x.Date < MonthStart(activeDate)).TakeLast(24).ToArray();
        output.AddRange(Find(weekly, LevelPeriod.Weekly, options));
        output.AddRange(Find(monthly, LevelPeriod.Monthly, options));
        return output;
    }

    /// <summary>
    /// For each candle and each LevelKind (High uses the high, any other kind the low), this counts
    /// how later candles treat that price. The first previous close is the candle's own close. A
    /// candidate is yielded only when both counts stay within the options, and the scan is
    /// quadratic in the candle count.
    /// </summary>
    private static IEnumerable<LevelCandidate> Find(IReadOnlyList<PeriodCandle> candles, LevelPeriod period, LevelOptions options)
    {
        for (int i = 0; i < candles.Count; i++)
        {
            foreach (var kind in Enum.GetValues<LevelKind>())
            {
                int price = kind == LevelKind.High ? candles[i].High : candles[i].Low;
                int body = 0, wick = 0, prev = candles[i].Close;
                for (int j = i + 1; j < candles.Count; j++)
                {
                    var state = Hit(candles[j], prev, price);
                    if (state == Break.Body) body++; else if (state == Break.Wick) wick++;
                    prev = candles[j].Close;
                }
                if (body <= options.AllowedBodyBreaks && wick <= options.AllowedWickTouches)
                    yield return new(period, kind, price, candles[i].Date, body, wick);
            }
        }
    }

    private enum Break { None, Body, Wick }
    /// <summary>
    /// A body break means the level lies strictly inside open-close or the close crossed it from
    /// the previous close. With open 100 and close 110, level 105 is a body break; with high 115,
    /// level 112 is a wick touch and 115 is neither.
    /// </summary>
    private static Break Hit(PeriodCandle candle, int previousClose, int level)
    {
        bool inside = Math.Min(candle.Open, candle.Close) < level && level < Math.Max(candle.Open, candle.Close);
        bool cross = previousClose < level && candle.Close > level || previousClose > level && candle.Close < level;
        if (inside || cross) return Break.Body;
        return candle.Low < level && level < candle.High ? Break.Wick : Break.None;
    }
    /// <summary>
    /// Open comes from each group's first day and close from its last, which relies on days being
    /// stored in date order.
    /// </summary>
    private static IReadOnlyList<PeriodCandle> Aggregate(IReadOnlyList<PeriodCandle> days, Func<DateOnly, DateOnly> periodStart) =>
        days.GroupBy(x => periodStart(x.Date)).OrderBy(x => x.Key).Select(group => new PeriodCandle(group.Key, group.First().Open, group.Max(x => x.High), group.Min(x => x.Low), group.Last().Close)).ToArray();
    /// <summary>
    /// This steps back to Monday: Sunday gives (0+6)%7 = 6 days back, and Wednesday gives (3+6)%7 =
    /// 2.
    /// </summary>
    private static DateOnly WeekStart(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    private static DateOnly MonthStart(DateOnly date) => new(date.Year, date.Month, 1);
    /// <summary>
    /// Long arithmetic avoids overflow and the reference price itself is excluded; with reference
    /// 4000 and depth 5, prices 3800 through 4200 pass.
    /// </summary>
    private static bool InRange(int price, int reference, int depth) => price != reference && price * 100L >= reference * (100L - depth) && price * 100L <= reference * (100L + depth);
    /// <summary>
    /// For example, 4100 against 4000 gives 2.5.
    /// </summary>
    private static decimal Distance(int price, int reference) => Math.Abs((decimal)price - reference) * 100m / reference;
}
