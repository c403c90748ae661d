using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;

namespace FuturesTester.Web.Lab;

/// <summary>
/// The fold of the account journal: one closed minute at a time, and the check and record of a
/// new gesture.
/// </summary>
public sealed partial class LabAccount
{
    /// <summary>
    /// Folds minute i: the day roll, coin data breaks, the cutoff and the strict lock, the bar on
    /// the engine, the risk rules, then the journal actions taken after that minute closed and the
    /// robot. A halted account folds nothing more.
    /// </summary>
    private void Step(int i)
    {
        _through = i;
        if (_halt is not null)
            return;
        var day = _tape.DayAt(i);
        var bar = _tape.RawBar(i);
        if (_day != day.Date)
            NewDay(i, day.Date);
        if (_tape.Coin && i > 0 && CoinBreak(i) is { } gap)
        {
            // With money at stake across missing minutes nobody knows what the trade did, so the
            // account stops here.
            if (_engine.Position is not null || _engine.HasPendingEntry)
            {
                _halt = CoinGapWords(i, gap);
                return;
            }
            // A robot cannot be fed across missing minutes: inside the day it waits for the next
            // day, at a day break it starts a fresh history.
            if (_robot is { ResumeDay: null } robot)
            {
                if (gap.Gap)
                    robot.ResumeDay = _tape.DayIndexAt(i) + 1;
                else
                    Restart(robot, i);
            }
        }
        // At the cutoff, after a strict daily lock or a breach, the working order is cancelled and
        // the position is closed at this minute's open.
        if (bar.OpenTimeMs >= Cutoff(day) || (_strict && _lockedAt is not null) || _breachedAt is not null)
        {
            _engine.CancelEntry();
            if (_engine.Position is not null)
                _engine.ExitMarket();
        }
        var equityBefore = RiskControlledReplay.Equity(_instrument, _engine.Position, _engine.RealizedDollars, bar, _profile.InitialBalance);
        var fills = _engine.ProcessBar(bar);
        var equityAfter = RiskControlledReplay.Equity(_instrument, _engine.Position, _engine.RealizedDollars, bar, _profile.InitialBalance);
        if (_breachedAt is null)
        {
            // Closing fills are judged on the closing equity, anything else on the worse of the
            // two marks, as the replay of a strategy does.
            var equity = fills.Any(f => f.Reason is FillReason.Stop or FillReason.MarketExit or FillReason.DailyLossFloor or FillReason.Liquidation)
                ? equityAfter
                : Math.Min(equityBefore, equityAfter);
            var outcome = _risk.Observe(equity);
            if (equity <= _risk.DailyLossFloor && _lockedAt is null)
            {
                _lockedAt = bar.OpenTimeMs;
                var pathUncertain = fills.Any(f => f.Reason == FillReason.Target
                    || (f.Reason == FillReason.Entry && f.EntryKind.GetValueOrDefault() == EntryKind.Stop));
                _locks.Add(new DailyLock(day.Date, bar.OpenTimeMs, equity, pathUncertain));
                if (_strict)
                    _engine.CancelEntry();
            }
            if (outcome == RiskOutcome.AccountBreached)
            {
                _breachedAt = bar.OpenTimeMs;
                _engine.CancelEntry();
            }
        }
        var robotBefore = _robot;
        if (_robot is { ResumeDay: null })
            Observe(i);
        foreach (var action in _actions)
            if (action.Index == i)
                Apply(action, i);
        // A robot switched on at this minute has already been warmed and run by Apply.
        if (_robot is { ResumeDay: null } && ReferenceEquals(_robot, robotBefore) && RobotMayTrade(i))
            RunRobot(i);
    }

    /// <summary>
    /// Closes the previous trading day on its realized balance and opens the day of minute i: the
    /// day's loss floor, the lock cleared, a waiting robot resumed.
    /// </summary>
    private void NewDay(int i, DateOnly date)
    {
        if (_day is { } previous)
        {
            // Outside the clock-round coin account a working order does not outlive its day.
            if (!_tape.Coin)
                _engine.CancelEntry();
            _days.Add((previous, Balance));
            if (_breachedAt is null)
            {
                _risk.CloseDay(Balance);
                if (_risk.Outcome == RiskOutcome.AccountBreached)
                    _breachedAt = _tape.TimeAt(i - 1);
                if (_risk.ExamPassed && _passedOn is null)
                    _passedOn = previous;
            }
        }
        _day = date;
        _dayOpenRealized = _engine.RealizedDollars;
        _lockedAt = null;
        if (_breachedAt is null)
            _risk.StartDay(date, Balance);
        _engine.SetDailyLossFloor(DailyFloor());
        if (_robot is { ResumeDay: { } resume } robot && _tape.DayIndexAt(i) >= resume)
            Restart(robot, i);
    }

    /// <summary>
    /// Checks a gesture at cursor on the account as it stands there and records it. Entries and
    /// amends (strictRejection) are refused while trading is closed and when the order does not
    /// fit; any gesture the engine refuses is refused with its words.
    /// </summary>
    private void Do(int cursor, LabAction action, bool strictRejection)
    {
        if (strictRejection && CannotTrade(cursor) is { } why)
            throw new LabTradingException(why);
        // The gesture is tried on the account folded through cursor; with an empty journal that
        // is a fresh account that has seen this one minute.
        if (Started)
            AdvanceTo(cursor);
        else
        {
            Clear();
            Step(cursor);
        }
        if (strictRejection && action.Kind == LabActionKind.Amend)
        {
            var at = PendingOrderIndex();
            if (at < 0)
                throw new LabTradingException("Рабочей заявки нет");
            CheckAmend(Working(at), action, _tape.RawBar(cursor).Close);
        }
        var refused = _engine.RefusedEntries.Count;
        try
        {
            Apply(action, cursor);
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            // The trial changed the engine, so the next read refolds from the journal.
            _dirty = true;
            throw new LabTradingException(Words(error.Message));
        }
        if (_engine.RefusedEntries.Count > refused)
        {
            _dirty = true;
            throw new LabTradingException(RefusalWords(_engine.RefusedEntries[^1]));
        }
        // The cursor is never before a recorded action, so adding keeps the journal in index order.
        _actions.Add(action);
        _dirty = true;
        AdvanceTo(cursor);
    }

    /// <summary>The working hand order with the amends made to it, or null when none is working.</summary>
    internal EntryRequest? PendingOrder()
    {
        var at = PendingOrderIndex();
        return at < 0 ? null : Working(at);
    }

    /// <summary>The robot sits out the rest of the day after a break in the coin's minutes.</summary>
    internal bool RobotWaits => _robot?.ResumeDay is not null;

    /// <summary>The working hand order at journal position at, with the amends made to it since.</summary>
    private EntryRequest Working(int at)
    {
        var working = _actions[at].Entry!;
        for (var i = at + 1; i < _actions.Count; i++)
        {
            var a = _actions[i];
            if (a.Kind != LabActionKind.Amend)
                continue;
            var quantity = a.Quantity ?? working.Quantity;
            working = working with
            {
                EntryPriceTicks = a.PriceTicks ?? working.EntryPriceTicks,
                StopPriceTicks = a.StopTicks ?? working.StopPriceTicks,
                Quantity = quantity,
                Targets = a.TargetTicks is { } t ? [new ProfitTarget(t, quantity)] : working.Targets,
            };
        }
        return working;
    }
}
