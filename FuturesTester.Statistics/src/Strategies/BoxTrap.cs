/*
 * Trades a box trap, one position at a time, from two callbacks per closed bar. The observer
 * overload feeds the box observer and session lines, keeps the ATR series in step with the
 * observer's bars, and notes the newest trap-confirmed box state with that bar's open time. The
 * strategy overload then cancels a stale stop entry. Only when the noted trap belongs to the
 * current bar does it price entry, stop, target and size, submit, and log a setup. The observer
 * overload must run first for a bar, or its trap is never acted on.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;
using FuturesTester.Levels.Boxes;

namespace FuturesTester.Statistics.Strategies;

/// One entry decision; the trades answer the description by joining on these.
public sealed record BoxTrapSetup
    (long SubmittedAtMs, int Tf, string Side, long BoxStartMs, long TrapStartMs,
     int BoxTop, int BoxBottom, int RunExtreme,
     EntryKind Kind, int EntryTicks, int StopTicks, int TargetTicks, string TargetName,
     int Quantity);

/// The box trap. One position at a time: a completed box that is closed beyond asks where
/// the move goes, then waits for a move the other way. Entry, stop and target are separate
/// questions.
public sealed class BoxTrapStrategy : IBarStrategy, IClosedBarObserver
{
    /// Feeds the box and session observers and notes a box that was trapped on this bar.
    public void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
    {
        int before = _boxes.States.Count;
        _boxes.OnBarClosed(bar, session, segment, accumulatedAdjustmentTicks);
        _lines.OnBarClosed(bar, session, segment, accumulatedAdjustmentTicks);
        // A shrinking state list is taken as a reset of the box observer, so the cursor, ATR
        // series and waiting entry start over.
        if (_boxes.States.Count < before)
        {
            _statesSeen = 0;
            _atr.Clear();
            _waiting = null;
        }

        // Only states added since the last call are scanned; if several confirm a trap on one bar,
        // the last one wins.
        for (; _statesSeen < _boxes.States.Count; _statesSeen++)
        {
            BoxState state = _boxes.States[_statesSeen];
            if (state is not null && state.Event == BoxEvent.TrapConfirmed && state.Trap is not null)
            {
                _trap = state;
                _trapMs = bar.OpenTimeMs;
            }
        }
        ExtendAtr();
    }

    public BoxTrapStrategy(BoxTrapOptions options, LevelsService levels, ICollection<BoxTrapSetup>? log = null)
    {
        _options = options;
        _levels = levels;
        _log = log;
        _boxes = new BoxObserver(_options.Tf, _options.BoxRule);
        _lines = new SessionLines();
        _atr = [];
    }

    /// Average true range in ticks, one value per observed bar.
    private readonly List<double> _atr;

    /// Cancels a waiting entry that ran out of bars or whose stop was reached, then decides
    /// on a trap noted for this bar.
    public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
    {
        Bar now = bars.Current;
        // A pending entry is dropped after EntryWaitBars new box states, or when the bar trades
        // through its stop. For example, Since 10 and EntryWaitBars 3 cancel once the count
        // reaches 13.
        if (_waiting is { } wait)
        {
            if (!execution.HasPendingEntry)
                _waiting = null;
            else if (_boxes.States.Count - wait.Since >= _options.EntryWaitBars
                     || (wait.Side == TradeSide.Short ? now.High >= wait.Line : now.Low <= wait.Line))
            {
                execution.CancelEntry();
                _waiting = null;
            }
        }
        // A noted trap is consumed only on its own bar, and it is cleared even when an open
        // position or pending entry blocks it.
        if (_trap is null || _trapMs != now.OpenTimeMs)
            return;
        BoxState state = _trap;
        _trap = null;
        if (execution.Position is not null || execution.HasPendingEntry)
            return;

        Decide(state, now, execution);
    }

    private void Decide(BoxState state, Bar now, ExecutionEngine execution)
    {
        BoxRecord trap = state.Trap!;
        bool up = trap.Side == BoxSide.Up;
        if (up && _options.Sides == TrapSides.Down || !up && _options.Sides == TrapSides.Up || !SessionAllowed(now.OpenTimeMs))
            return;

        // d is -1 for a short and +1 for a long, so a price difference times d is positive in the
        // trade's favour.
        int d = up ? -1 : 1;
        TradeSide side = up ? TradeSide.Short : TradeSide.Long;
        int extreme = up ? trap.Top : trap.Bottom;
        // For example, Top 105 and Bottom 100 give a middle of 102.
        int middle = (int)Math.Floor((state.Top + state.Bottom) / 2.0);
        (EntryKind kind, int? line) = _options.Entry switch
        {
            TrapEntry.Edge => (EntryKind.Stop, up ? state.Top : state.Bottom),
            TrapEntry.Middle => (EntryKind.Stop, middle),
            _ => (EntryKind.Market, (int?)null),
        };
        int entry = line ?? now.Close;
        // Before any bar is observed the range is 0, so an ATR stop falls back to the one-tick
        // minimum.
        double range = _atr.Count > 0 ? _atr[^1] : 0.0;
        int stop = _options.Stop switch
        {
            TrapStop.Atr => entry - d * Math.Max(1, (int)Math.Round(_options.StopAtr * range)),
            _ => extreme - d * _options.StopBuffer(extreme),
        };
        int risk = (entry - stop) * d;
        // Risk can be zero or negative when the buffered box extreme lies on the wrong side of a
        // stop or market entry; the setup is then skipped.
        if (risk <= 0)
            return;

        (string name, int? target) = Target(state, entry, d, risk, middle);
        if (target is not { } t || (t - entry) * d < 1)
            return;
        // With risk 10 and MinRr 2, the target must be at least 20 ticks beyond entry.
        if (_options.MinRr > 0 && (t - entry) * d < _options.MinRr * risk)
            return;

        int contracts = _options.Contracts;
        if (_options.Sizing == TrapSizing.Risk)
        {
            // Cost is priced as of one minute after the bar opened. For example, RiskDollars 500
            // at a cost of 180 gives 2 contracts.
            decimal cost = CostModel.PerContract(execution, side, entry, stop, kind, now.OpenTimeMs + 60_000L);
            contracts = (int)Math.Floor(_options.RiskDollars / cost);
            if (contracts < 1)
                return;
        }
        contracts = Math.Min(contracts, execution.MaxContracts);
        if (!execution.SubmitEntry(new EntryRequest(side, kind, contracts, line, stop, [new ProfitTarget(t, contracts)])))
            return;

        // Only stop entries are tracked for cancellation, keyed on the state count at submission
        // and the stop price.
        if (kind != EntryKind.Market)
            _waiting = (_boxes.States.Count, stop, side);
        _log?.Add(new BoxTrapSetup(now.OpenTimeMs, _options.Tf, up ? "up" : "down", state.BoxStartMs, trap.StartMs,
            state.Top, state.Bottom, extreme, kind, entry, stop, t, name, contracts));
    }

    /// <summary>
    /// For TargetR 2 and risk 10, a long from 100 targets 120 and is named "2R".
    /// </summary>
    private (string Name, int? Target) Target(BoxState state, int entry, int d, int risk, int middle) => _options.Target switch
    {
        TrapTarget.Middle => ("middle", middle),
        TrapTarget.R => ($"{_options.TargetR.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}R", entry + d * (int)Math.Round(_options.TargetR * risk)),
        TrapTarget.MedianDay => ("median_day", Line(_lines.MedianDay, d)),
        TrapTarget.MedianWeek => ("median_week", Line(_lines.MedianWeek, d)),
        TrapTarget.MedianMonth => ("median_month", Line(_lines.MedianMonth, d)),
        TrapTarget.Vwap => ("vwap", Line(_lines.Vwap, d)),
        TrapTarget.Level => ("level", NearestLevel(entry, d)),
        _ => ("edge", d > 0 ? state.Top : state.Bottom),
    };

    /// <summary>
    /// A fractional line is rounded toward the entry, down for longs and up for shorts. A NaN line
    /// yields no target, which skips the setup.
    /// </summary>
    private int? Line(double value, int d) => double.IsNaN(value) ? null : d > 0 ? (int)Math.Floor(value) : (int)Math.Ceiling(value);
    private int? NearestLevel(int entry, int d)
    {
        int[] levels = _levels.Snapshot(new LevelOptions(3, 3, 50, 30, null)).Levels
            .Where(l => l.BreakStatus == LevelBreakStatus.Unbroken && !l.ExcludeFromTrading && (l.PriceTicks - entry) * d >= 1)
            .Select(l => l.PriceTicks)
            .ToArray();
        // This picks the nearest qualifying level: the lowest one above entry for a long, the
        // highest one below entry for a short.
        return levels.Length == 0 ? null : d > 0 ? levels.Min() : levels.Max();
    }

    private bool SessionAllowed(long ms)
    {
        DateTime et = TradingCalendar.ToNewYork(ms);
        int minute = et.Hour * 60 + et.Minute;
        // 18:00 to 03:00 New York time is Asia, 03:00 to 09:30 is Europe, and 09:30 to 18:00 is
        // US.
        if (minute >= 18 * 60 || minute < 3 * 60)
            return _options.Asia;
        return minute >= 9 * 60 + 30 ? _options.Us : _options.Europe;
    }

    private void ExtendAtr()
    {
        IReadOnlyList<Bar> bars = _boxes.Bars;
        for (int i = _atr.Count; i < bars.Count; i++)
        {
            int previous = i > 0 ? bars[i - 1].Close : bars[i].Close;
            double range = Math.Max(bars[i].High, previous) - Math.Min(bars[i].Low, previous);
            // The first 13 bars record plain high-low. Bar 13 is seeded with the mean of the first
            // 14 true ranges, where bar 0 uses its own close as the previous close. Later bars
            // smooth as (previous * 13 + true range) / 14, so 10 and 24 give 11.
            if (i < 13)
                _atr.Add(bars[i].High - bars[i].Low);
            else if (i == 13)
            {
                double seed = 0;
                for (int j = 0; j <= 13; j++)
                {
                    int p = j > 0 ? bars[j - 1].Close : bars[j].Close;
                    seed += Math.Max(bars[j].High, p) - Math.Min(bars[j].Low, p);
                }
                _atr.Add(seed / 14);
            }
            else
                _atr.Add((_atr[i - 1] * 13 + range) / 14);
        }
    }

    private readonly BoxTrapOptions _options;
    private readonly LevelsService _levels;
    private readonly ICollection<BoxTrapSetup>? _log;
    private readonly BoxObserver _boxes;
    private readonly SessionLines _lines;
    private int _statesSeen;
    private BoxState? _trap;
    private long _trapMs;
    private (int Since, int Line, TradeSide Side)? _waiting;
}
