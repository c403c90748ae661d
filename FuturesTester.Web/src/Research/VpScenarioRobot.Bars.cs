using FuturesTester.Data.Calendar;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Web.Research;

/// <summary>The per-bar part of the scenario robot: day state, initial balance, entry and management.</summary>
public sealed partial class VpScenarioRobot
{
    /// <summary>
    /// One closed minute: a new trading day clears the day state; the initial balance gathers the
    /// 09:30–10:30 New York bars and is done after the 10:29 bar; the day facts are looked up until
    /// known. Flat, not yet traded today, with the day fitting the scenario and the minute in a chosen
    /// session, the robot tries <see cref="EnterByClose"/>; once the entry fills it takes the
    /// position's risk (and, with R1/R2, re-checks the bracket from the fill) and manages it bar by bar.
    /// One trade a day.
    /// </summary>
    public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
    {
        // Only bars that stand exactly on a tape minute are handled.
        long t = bars.Current.OpenTimeMs;
        int i = _tape.LastAtOrBefore(t);
        if (i < 0 || _tape.TimeAt(i) != t) return;

        var day = _tape.DayAt(i).Date;
        if (day != _day)
        {
            _day = day;
            _dayFacts = null;
            _known = _traded = _waiting = _be = _exitSent = _ibDone = false;
            _pendingSide = _pendingLevel = _risk = _best = 0;
            _ibHigh = _ibLow = null;
            _entryMs = 0;
        }

        var ny = TimeOnly.FromDateTime(TradingCalendar.ToNewYork(t));
        var bar = _tape.RawBar(i);
        if (ny >= IbFrom && ny < IbTo)
        {
            _ibHigh = Math.Max(_ibHigh ?? int.MinValue, bar.High);
            _ibLow = Math.Min(_ibLow ?? int.MaxValue, bar.Low);
        }
        // The IB is complete once its last minute (10:29) has closed, or any later bar arrives.
        if (!_ibDone && _ibHigh is not null && (ny >= IbTo || ny.AddMinutes(1) == IbTo)) _ibDone = true;

        if (!_known) (_known, _dayFacts) = DayFacts(i);

        var position = execution.Position;
        if (_waiting && position is not null)
        {
            // The entry filled: the risk is the distance to the stop it was sent with.
            _waiting = false;
            _traded = true;
            _entryMs = position.EntryBarMs;
            _best = 0;
            int side = position.Side == TradeSide.Long ? 1 : -1;
            _risk = side * (position.EntryPriceTicks - position.StopPriceTicks);
            if (_o.Reduce is VpReduce.R1 or VpReduce.R2 && _dayFacts is { } facts)
            {
                if (Bracket(facts, side, position.EntryPriceTicks, i) is not { } b)
                {
                    // R2 drops a trade whose risk is beyond the cap; so does a stop rule that no
                    // longer applies from the fill.
                    execution.ExitMarket();
                    _exitSent = true;
                    return;
                }
                if (b.Stop != position.StopPriceTicks)
                {
                    execution.ModifyBracket(NewStopPriceTicks: b.Stop, NewTargetPriceTicks: b.Target);
                    _risk = side * (position.EntryPriceTicks - b.Stop);
                }
            }
        }
        else if (_waiting && !execution.HasPendingEntry)
        {
            // The entry is gone without a position: refused, or filled and closed within one bar.
            // It still was the day's one try.
            _waiting = false;
            _traded = true;
        }

        if (position is not null)
        {
            if (!_exitSent) Manage(position, i, t, ny, execution);
            return;
        }
        if (_traded || _waiting || _dayFacts is not { } d || !d.Fits(_o.Scenario)) return;
        int session = VpCore.SessionOf(t + SessionCalendar.MinuteMs);
        if (session < 0 || !_o.Sessions.HasFlag((VpSessions)(1 << session))) return;
        EnterByClose(d, i, bar.Close, ny, execution);
    }

    /// <summary>
    /// The day facts for the level source. <see cref="VpLevelSource.DayMorning"/> keeps the whole-day
    /// levels and takes the start price — the day type — from the first five-minute boundary of the RTH
    /// session; it is known once both are.
    /// </summary>
    private (bool Known, VpDayFacts? Facts) DayFacts(int i)
    {
        if (_o.Source != VpLevelSource.DayMorning) return Facts(_tape, i, _o.Source);
        var (known, whole) = Facts(_tape, i, VpLevelSource.Day);
        var (morningKnown, morning) = Facts(_tape, i, VpLevelSource.Rth);
        if (!known || !morningKnown) return (false, null);
        return (true, whole is { } w && morning is { } m ? w with { Start = m.Start } : null);
    }
}
