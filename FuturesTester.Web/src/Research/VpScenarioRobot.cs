using FuturesTester.Data.Calendar;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>
/// The automated version of a VP anchoring scenario, run over replayed days
/// instead of looking at a chart.
///
/// State is: traded / waiting / be / exitSent / day levels / IB. Levels come
/// from a five-minute boundary bar of the day at or before the current bar, and
/// bar extremes run backwards from the current bar within its day. Orders are
/// submitted through <see cref="ExecutionEngine.SubmitEntry" />; the tester
/// holds the order and decides fills itself.
///
/// Each scenario names its probes with their side, so long and short entries
/// share one code path.
/// </summary>
public sealed partial class VpScenarioRobot : IBarStrategy
{
    /// <summary>The fewest bars an RTH session must have to count.</summary>
    public const int RthMinMinutes = 60;

    private static readonly TimeOnly IbFrom = new(9, 30);
    private static readonly TimeOnly IbTo = new(10, 30);

    private readonly VpScenarioOptions _o;
    private readonly MinuteTape _tape;
    private readonly IVpMinuteFacts _facts;

    // day state
    private DateOnly _day;
    private VpDayFacts? _dayFacts;
    private bool _known, _traded, _waiting, _be, _exitSent;
    private int _pendingSide, _pendingLevel, _risk, _best;
    private int? _ibHigh, _ibLow;
    private bool _ibDone;
    private long _entryMs;

    public VpScenarioRobot(VpScenarioOptions o, MinuteTape tape, IVpMinuteFacts facts)
    {
        _o = o;
        _tape = tape;
        _facts = facts;
    }

    /// <summary>
    /// The probes this scenario can look at, each with the side it is checked for.
    /// </summary>
    private IEnumerable<(int Side, int Level)> Candidates(VpDayFacts d) => _o.Scenario switch
    {
        // both value-area ends: long the high, short the low
        VpScenario.A => [(1, d.Area.Vah), (-1, d.Area.Val)],
        VpScenario.B1 => [(-1, d.Area.Vah)],
        VpScenario.B2 => [(-1, d.Area.Val)],
        // long, once the IB is done, one tick above the IB high
        VpScenario.B3 when _ibDone && _ibHigh is int h => [(1, h + 1)],
        VpScenario.C1 => [(1, d.Area.Val)],
        VpScenario.C2 => [(1, d.Area.Vah)],
        // short, once the IB is done, one tick below the IB low
        VpScenario.C3 when _ibDone && _ibLow is int l => [(-1, l - 1)],
        VpScenario.D1 => [(-1, d.PrevHigh)],
        VpScenario.D2 => [(1, d.PrevLow)],
        _ => [],
    };

    private IEnumerable<(int Side, int Level)> Usable(VpDayFacts d, int i)
    {
        if (!_o.Medians) return Candidates(d);
        return Candidates(d).Where(c => Allowed(i, c.Side));
    }

    /// <summary>Every Globex median exists, and the probe is on the right side of each.</summary>
    public bool Allowed(int i, int side)
    {
        // Doubling the close compares it with the median without dividing; a median value is taken
        // as twice the midpoint it stands for.
        double c2 = 2.0 * _tape.BaseAt(i).Close;
        foreach (var m in _tape.Indicators.Median(MedianMode.Globex))
        {
            double v = m.Values[i];
            // A NaN median blocks every probe, so nothing is entered before all medians exist.
            if (double.IsNaN(v) || (side > 0 ? c2 <= v : c2 >= v)) return false;
        }
        return true;
    }

    private void EnterByClose(VpDayFacts d, int i, int close, TimeOnly ny, ExecutionEngine execution)
    {
        // checked at every completed five-minute boundary
        if ((ny.Minute + 1) % 5 != 0 || i < 5 || _tape.DayIndexAt(i - 5) != _tape.DayIndexAt(i)) return;
        int prev = _tape.RawBar(i - 5).Close;
        foreach (var (side, level) in Usable(d, i))
        {
            // below-then-above / above-then-below
            if (side * (close - level) <= 0 || side * (prev - level) > 0) continue;

            int? stopPrice = _o.Stop == VpStopRule.Bar
                ? side > 0 ? Extreme(i, 5, -1) - 1 : Extreme(i, 5, 1) + 1
                : StopOf(d, side, close, i);
            // When the stop rule cannot be applied, the next probe is tried instead.
            if (stopPrice is not int stop) continue;
            int risk = side * (close - stop);
            if (risk < 2) continue;

            int target = Target(d, side, close, risk, i);
            execution.SubmitEntry(new EntryRequest(
                side > 0 ? TradeSide.Long : TradeSide.Short, EntryKind.Market, _o.Contracts, null,
                StopPriceTicks: stop,
                Targets: [new ProfitTarget(target, _o.Contracts)]));

            // The first qualifying probe wins and later probes in the list are not tried on this
            // bar.
            _pendingSide = side;
            _pendingLevel = level;
            _waiting = true;
            return;
        }
    }

    /// <summary>
    /// The stop/target pair the scenario is run with, or none when the stop rule
    /// cannot be applied or leaves less than two ticks of risk. With R1 a risk
    /// beyond four ATRs (at least two ticks) is cut back to that cap; with R2 such
    /// a trade is dropped.
    /// </summary>
    private (int Stop, int Target)? Bracket(VpDayFacts d, int side, int entry, int i)
    {
        var atr = _facts.Atr(i);
        int? sp = StopOf(d, side, entry, i);
        // A stop closer than two ticks leaves too little risk to size a target against.
        if (sp is not int stop || side * (entry - stop) < 2) return null;

        int risk = side * (entry - stop);
        if (_o.Reduce is VpReduce.R1 or VpReduce.R2
            && atr is double atrValue
            && risk > Math.Max(2, (int)Math.Round(4 * atrValue)))
        {
            // R2 drops the trade; R1 tightens the stop to the cap
            if (_o.Reduce == VpReduce.R2) return null;
            // The capped stop uses the same max(2, round(4*ATR)) as the test. Example: ATR 3.4
            // gives a cap of 14 ticks.
            stop = entry - side * Math.Max(2, (int)Math.Round(4 * atrValue));
            risk = side * (entry - stop);
        }
        return (stop, Target(d, side, entry, risk, i));
    }

    /// <summary>The one fixed stop of a scenario, if its geometry applies: S1 the farther
    /// value-area end on the losing side, S2 the POC, S3 a quarter of the value-area
    /// width away, S4 one tick beyond the 30-bar extreme, S5 one tick beyond the
    /// IB's far end, S6 three ATRs away. A stop that is not on the losing side of
    /// the entry is none.</summary>
    private int? StopOf(VpDayFacts d, int side, int entry, int i)
    {
        int width = d.Area.Vah - d.Area.Val;
        double? atr = _facts.Atr(i);
        return (_o.Stop switch
        {
            VpStopRule.S1 => new[] { d.Area.Val, d.Area.Vah }
                .Where(x => side * (entry - x) > 0).Select(x => (int?)x)
                .OrderByDescending(x => side * (entry - x!.Value)).FirstOrDefault(),
            VpStopRule.S2 => side * (entry - d.Area.Poc) > 0 ? d.Area.Poc : null,
            VpStopRule.S3 => entry - side * Math.Max(1, (int)Math.Round(width / 4.0)),
            VpStopRule.S4 => side > 0 ? Extreme(i, 30, -1) - 1 : Extreme(i, 30, 1) + 1,
            VpStopRule.S5 when _ibDone && _ibHigh is int h && _ibLow is int l => side > 0 ? l - 1 : h + 1,
            VpStopRule.S6 when atr is not null => entry - side * Math.Max(1, (int)Math.Round(3 * atr.Value)),
            _ => null,
        }) is int s && side * (entry - s) > 0 ? s : null;
    }

    /// <summary>The nearest candidate that is far enough away to be a target (at least the minimum reward risk), capped at the maximum reward risk;
    /// a candidate beyond the cap brings the cap, and no candidate at all is the
    /// minimum straight away.</summary>
    public int Target(VpDayFacts d, int side, int entry, int risk, int i) =>
        TargetOf([.. _facts.Levels(i), d.Area.Val, d.Area.Vah, d.Area.Poc, d.PrevHigh, d.PrevLow],
            side, entry, risk, _o.MinRR, _o.MaxRR);

    /// <summary>
    /// The target off any price list — the choice behind <see cref="Target" />.
    /// </summary>
    public static int TargetOf(IEnumerable<int> levels, int side, int entry, int risk, double minRR, double maxRR)
    {
        int min = Math.Max(1, (int)Math.Ceiling(minRR * risk));
        // The cap is never below the minimum, so a maxRR smaller than minRR still yields the
        // minimum distance. Example: risk 8, minRR 1.5, maxRR 3 gives min 12 and cap 24.
        int cap = Math.Max(min, (int)Math.Floor(maxRR * risk));
        // Distances are signed toward profit, so levels behind the entry or nearer than min drop
        // out; duplicates in the list do no harm.
        var far = levels.Select(x => side * (x - entry)).Where(dist => dist >= min).ToList();
        return entry + side * (far.Count == 0 ? min : Math.Min(far.Min(), cap));
    }

    /// <summary>Extreme of the last n bars of the day up to and including bar i.</summary>
    private int Extreme(int i, int n, int which)
    {
        int day = _tape.DayIndexAt(i);
        long best = which > 0 ? long.MinValue : long.MaxValue;
        // The walk stops at the day boundary or bar 0, so fewer than n bars may be scanned early
        // in a day.
        for (int k = i; k > i - n && k >= 0 && _tape.DayIndexAt(k) == day; k--)
        {
            var b = _tape.RawBar(k);
            best = which > 0 ? Math.Max(best, b.High) : Math.Min(best, b.Low);
        }
        // Bar i itself always belongs to its day, so at least one bar is read and the sentinel
        // never reaches the cast.
        return (int)best;
    }

    private void Manage(OpenPosition p, int i, long t, TimeOnly ny, ExecutionEngine execution)
    {
        int side = p.Side == TradeSide.Long ? 1 : -1;
        int close = _tape.RawBar(i).Close;

        // reduce R3: once the close is one whole risk away, move the stop to the entry
        int entry = p.EntryPriceTicks;
        // _be stops the breakeven move from being sent again on later bars.
        if (_o.Reduce == VpReduce.R3 && !_be && side * (close - entry) >= _risk)
        {
            execution.MoveStopToBreakEven();
            _be = true;
        }

        // reduce R4: at every five-minute boundary, trail the stop to the 30-bar extreme
        int currentStop = p.StopPriceTicks;
        if (_o.Reduce == VpReduce.R4 && (ny.Minute + 1) % 5 == 0)
        {
            int trail = side > 0 ? Extreme(i, 30, -1) - 1 : Extreme(i, 30, 1) + 1;
            // only ever toward profit: the stop may not loosen past what the trade has kept
            if (side * (trail - p.StopPriceTicks) > 0 && side * (close - trail) > 0)
            {
                execution.ModifyBracket(NewStopPriceTicks: trail);
                // Later checks this bar compare against this value, so P1..P4 do not re-send a
                // stop that is not tighter.
                currentStop = trail;   // mirror what was just sent: no second order this bar
            }
        }

        // reduce R5: less than half a risk in hand after an hour → close it
        if (_o.Reduce == VpReduce.R5 && !_exitSent && t - _entryMs >= 60 * SessionCalendar.MinuteMs
            && side * (close - entry) < 0.5 * _risk)
        {
            execution.ExitMarket();
            _exitSent = true;
        }

        // last-target management P1..P4
        if (_o.Protect == VpProtect.None || p.WorkingTargets.Count == 0) return;
        // Distance to the first working target in ticks; a target at or behind entry gives no
        // protection step.
        int way = side * (p.WorkingTargets[0].PriceTicks - entry);
        var bar = _tape.RawBar(i);
        // On the entry bar only the close counts, since the bar's extreme may have come before the
        // fill.
        int reached = bar.OpenTimeMs == p.EntryBarMs ? close : side > 0 ? bar.High : bar.Low;
        // _best only grows, so a protection level once reached stays reached even after price
        // returns.
        _best = Math.Max(_best, side * (reached - entry));
        if (Protected(_o.Protect, side, entry, way, _best) is not int next) return;
        // only ever toward profit: the stop may not loosen past what the trade has kept
        if (side * (next - currentStop) <= 0 || side * (close - next) <= 0) return;
        execution.ModifyBracket(NewStopPriceTicks: next);
    }

    /// <summary>The next stop for a last-target protection rule P1..P4 at the furthest way the trade has been.</summary>
    public static int? Protected(VpProtect protect, int side, int entry, int way, int best)
    {
        if (way <= 0) return null;
        // Integer comparisons avoid rounding: with way 10, half holds from best 5 and
        // three-quarters from best 8 (4*8 >= 30).
        bool half = 2 * best >= way, threeQuarters = 4 * best >= 3 * way;
        return protect switch
        {
            VpProtect.P1 => half ? entry : null,
            VpProtect.P2 => threeQuarters ? entry : null,
            VpProtect.P3 => threeQuarters ? entry + side * (way / 2) : half ? entry : null,
            VpProtect.P4 => half ? entry + side * (best / 2) : null,
            _ => null,
        };
    }

    /// <summary>
    /// The decision facts at the first five-minute boundary bar of bar
    /// <paramref name="i" />'s day from the level source's start: the Day value
    /// area there (or <see cref="RthFacts" /> for <see cref="VpLevelSource.Rth" />),
    /// the previous day period's high and low, and that bar's close.
    /// <c>Known</c> is false when no such bar exists at or before bar <paramref name="i" />.
    /// </summary>
    public static (bool Known, VpDayFacts? Facts) Facts(
        MinuteTape tape, int i, VpLevelSource source = VpLevelSource.Day)
    {
        int baseIndex = source == VpLevelSource.Rth
            ? tape.LastAtOrBefore(TradingCalendar.NewYorkToUtcMs(tape.DayAt(i).Date.ToDateTime(tape.Rth.Open)) - 1) + 1
            : tape.LastAtOrBefore(tape.DayAt(i).Bars[0].OpenTimeMs);
        // A start outside the tape means the level source has no boundary bar to use.
        if (baseIndex < 0 || baseIndex >= tape.Count) return (false, null);
        // Advances to the first bar whose New York minute closes a five-minute slot, without
        // passing bar i or leaving its day.
        while (baseIndex >= 0 && baseIndex <= i && tape.DayIndexAt(baseIndex) == tape.DayIndexAt(i)
            && (TradingCalendar.ToNewYork(tape.TimeAt(baseIndex)).Minute + 1) % 5 != 0)
            baseIndex++;
        if (baseIndex < 0 || baseIndex > i || tape.DayIndexAt(baseIndex) != tape.DayIndexAt(i))
            return (false, null);
        if (source == VpLevelSource.Rth)
            return (true, RthFacts(tape, baseIndex));
        var profiled = VpCore.Levels(tape, ProfileKind.Day, [baseIndex])[0];
        // Known but without facts: the day is seen but its value area is narrower than two ticks.
        if (profiled is not { } v || v.Vah - v.Val < 2) return (true, null);

        var dayPeriods = tape.Periods(LabTimeframe.D1);
        int period = LabSession.LastPeriodStartingAtOrBefore(dayPeriods, baseIndex);
        // The previous day period must sit in the same contract segment, or its high and low would
        // not share the adjustment.
        if (period < 1 || tape.Segment(dayPeriods[period - 1].EndIndex) != tape.Segment(baseIndex))
            return (true, null);
        // The previous day's bar is shifted by the adjustment at the decision bar so its prices
        // line up with the raw close.
        long adjustment = tape.Adjustment(baseIndex);
        var previous = dayPeriods[period - 1].Bar;
        return (true, new VpDayFacts(v,
            checked((int)(previous.High + adjustment)), checked((int)(previous.Low + adjustment)),
            tape.RawBar(baseIndex).Close));
    }

    /// <summary>
    /// Level facts off the previous day period's RTH bars: a Day profile's value
    /// area over those bars, their high and low, all moved by the segment
    /// adjustment at bar <paramref name="j" />, and bar <paramref name="j" />'s close.
    /// Returns <c>null</c> when there is no previous period in the same segment,
    /// its session closes before the RTH close, it holds fewer than
    /// <see cref="RthMinMinutes" /> RTH bars, or the value area is too small
    /// (Vah-Val &lt; 2 ticks).
    /// </summary>
    public static VpDayFacts? RthFacts(MinuteTape tape, int j)
    {
        var dayPeriods = tape.Periods(LabTimeframe.D1);
        int k = LabSession.LastPeriodStartingAtOrBefore(dayPeriods, j);
        if (k < 1 || tape.Segment(dayPeriods[k - 1].EndIndex) != tape.Segment(j)) return null;

        var previous = dayPeriods[k - 1];
        var sessionDay = tape.DayAt(previous.StartIndex);
        long open = TradingCalendar.NewYorkToUtcMs(sessionDay.Date.ToDateTime(tape.Rth.Open));
        long close = TradingCalendar.NewYorkToUtcMs(sessionDay.Date.ToDateTime(tape.Rth.Close));
        // A session that closes before the RTH close cannot hold a full RTH window.
        if (sessionDay.Session.CloseMs < close) return null;  // a wrong-length period: out

        int start = previous.StartIndex;
        while (start <= previous.EndIndex && tape.TimeAt(start) < open) start++;
        int end = previous.EndIndex;
        while (end >= start && tape.TimeAt(end) >= close) end--;
        if (end - start + 1 < RthMinMinutes) return null;  // no real RTH session in this period

        var p = tape.Profiles.Build(ProfileKind.Day, start, end, finished: true);
        // checked turns an adjustment outside int range into an overflow exception instead of a
        // silent wrap.
        int adjustment = checked((int)tape.Adjustment(j));
        int from = p.FromTicks + adjustment;
        int bin = p.BinTicks;
        var levels = new VpLevels(
            from + p.ValRow * bin,
            from + (p.VahRow + 1) * bin,
            from + p.PocRow * bin + bin / 2);
        if (levels.Vah - levels.Val < 2) return null;

        // The range runs from start to end, which hold at least RthMinMinutes bars, so both
        // sentinels are replaced.
        int high = int.MinValue, low = int.MaxValue;
        for (int k2 = start; k2 <= end; k2++)
        {
            var bar = tape.BaseAt(k2);
            high = Math.Max(high, bar.High);
            low = Math.Min(low, bar.Low);
        }
        return new VpDayFacts(levels,
            high + adjustment, low + adjustment,
            tape.RawBar(j).Close);
    }
}
