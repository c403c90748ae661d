/*
 * Replays a continuous minute-bar series day by day under a risk profile, passing each bar to the
 * execution engine, then the optional observer, then the strategy, and giving a conservative
 * equity mark to the risk tracker. That mark values an open position at the bar's worst price and
 * drives the daily locks, account breaches and each trade's worst drawdown. The run stops at the
 * first data gap or error, breach, contract-limit excess, position left at day end, passed exam,
 * or series end. Every stop goes through Result, which snapshots any open position and splits
 * realized P&L by whether a trade entered after a daily lock.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Replay;

public static class RiskControlledReplay
{
    public static RunResult Run(
        ContinuousSeries series,
        IBarStrategy strategy,
        Instrument instrument,
        LucidFlex50kRisk risk,
        ExecutionEngine execution,
        IClosedBarObserver? observer = null,
        DailyLossMode dailyLossMode = DailyLossMode.Research)
    {
        // Without a contract cap in the profile the order size is unlimited.
        execution.MaxContracts = risk.Profile.MaxContracts ?? int.MaxValue;
        // Each bar is kept with its day's accumulated adjustment ticks, so the strategy view can
        // later re-price it to the current day's adjustment.
        var history = new List<(Bar bar, long offset, int segment)>();
        var locks = new List<DailyLock>();
        var progress = new ReplayProgress(instrument);
        // This is the same dictionary that progress hands to the result, so writes here are what
        // the run reports: entry bar time maps to the trade's worst equity change, zero or below.
        var tradeWorst = progress.TradeWorst;
        // Tracks the open trade: the entry fill's bar time, the balance just before that bar's
        // fills, and the lowest equity change seen since then.
        long? equityDeteriorationAt = null;
        decimal equityDeteriorationOpen = 0m, equityDeteriorationLow = 0m;
        // Starts as null so the first day always counts as a new segment.
        int? historySegment = null;

        foreach (var day in series.Days)
        {
            if (!day.Available) return Result(RunHalt.DataUnavailable, day.Date, null, execution, risk, locks, progress);
            var rawLast = day.Bars[^1];
            if (rawLast.OpenTimeMs != LastMinuteMs(day.Session))
                return Result(RunHalt.DataGap, day.Date, rawLast.OpenTimeMs, execution, risk, locks, progress);
            // History is cleared whenever the segment changes, so the strategy never sees bars
            // from an earlier segment.
            if (historySegment != day.Segment)
            {
                history.Clear();
                historySegment = day.Segment;
            }

            // The day opens on realized balance only; an open position's unrealized value is not
            // part of it.
            risk.StartDay(day.Date, risk.Profile.InitialBalance + execution.RealizedDollars);
            progress.BeginDay(day.Date, risk.Profile.InitialBalance + execution.RealizedDollars);
            var strict = dailyLossMode == DailyLossMode.Strict;
            // Only Strict mode gives the engine a floor, set at realized dollars minus the daily
            // limit; Research mode passes null.
            execution.SetDailyLossFloor(strict && risk.Profile.DailyLossLimit is { } dailyLimit
                ? execution.RealizedDollars - dailyLimit
                : null);
            var cutoffMs = risk.Profile.AroundTheClock
                ? long.MaxValue
                : DayCutoffMs(day.Session, risk.Profile);
            long? equityLockAt = null;

            // Starting one minute before the open means a first bar exactly at the open counts
            // zero missing minutes; a first bar two in-session minutes late counts two.
            long lastMs = day.Session.OpenMs - SessionCalendar.MinuteMs;
            var firstTradeableMinute = true;
            foreach (var bar in day.Bars)
            {
                var missing = MissingMinutes(day.Session, lastMs, bar.OpenTimeMs);
                // A gap before the day's first bar while flat with no pending entry is recorded as
                // an opening gap rather than treated as a trading gap.
                if (firstTradeableMinute && execution.Position == null && !execution.HasPendingEntry && missing.Missing > 0)
                    progress.OpeningHistoryGaps.Add(new OpeningHistoryGap(day.Date, missing.Missing));
                // Gaps over three minutes halt the run unless they are that flat opening case,
                // which is then neither halted nor added to the missing-minute tallies.
                if (missing.Missing > 3 && !(firstTradeableMinute && execution.Position == null && !execution.HasPendingEntry))
                    return Result(RunHalt.DataGap, day.Date, missing.FirstMs, execution, risk, locks, progress);
                if (missing.Missing <= 3)
                {
                    progress.MissingTradeMinutes += missing.Missing;
                    // Missing minutes with a position or pending entry are also counted as
                    // ambiguous, because fills could have happened in them.
                    if (execution.Position != null || execution.HasPendingEntry)
                        progress.AmbiguousMissingTradeMinutes += missing.Missing;
                }
                firstTradeableMinute = false;
                lastMs = bar.OpenTimeMs;

                // Strictly after the cutoff while still holding means the cutoff bar itself never
                // arrived to force the exit, so the run stops at the cutoff time.
                if (bar.OpenTimeMs > cutoffMs && execution.Position != null)
                    return Result(RunHalt.DataGap, day.Date, cutoffMs, execution, risk, locks, progress);
                // At the cutoff, or on any bar after a strict daily lock, the pending entry is
                // cancelled and a position is exited at market before the bar is processed.
                if (bar.OpenTimeMs >= cutoffMs || (strict && equityLockAt != null))
                {
                    execution.CancelEntry();
                    if (execution.Position != null) execution.ExitMarket();
                }

                // Marked with the position as it was before this bar's fills; realizedBefore gives
                // the opening balance of any trade entered on this bar.
                var equityBefore = Equity(instrument, execution.Position, execution.RealizedDollars, bar, risk.Profile.InitialBalance);
                var realizedBefore = execution.RealizedDollars;
                IReadOnlyList<ExecutionFill> fills;
                // An InvalidDataException from the engine or the observer ends the run as
                // DataError with the exception message; other exceptions propagate.
                try { fills = execution.ProcessBar(bar); }
                catch (InvalidDataException e) { return Result(RunHalt.DataError, day.Date, bar.OpenTimeMs, execution, risk, locks, progress, details: e.Message); }
                progress.Record(day.Date, bar);
                try { observer?.OnBarClosed(bar, day.Session, day.Segment, day.AccumulatedAdjustmentTicks); }
                catch (InvalidDataException e) { return Result(RunHalt.DataError, day.Date, bar.OpenTimeMs, execution, risk, locks, progress, details: e.Message); }
                var equityAfter = Equity(instrument, execution.Position, execution.RealizedDollars, bar, risk.Profile.InitialBalance);
                // After a stop, market, floor or liquidation exit the post-fill mark is used;
                // otherwise the lower of the two marks, e.g. 49,800 before and 49,900 after gives
                // 49,800.
                var equity = fills.Any(f => f.Reason is FillReason.Stop or FillReason.MarketExit or FillReason.DailyLossFloor or FillReason.Liquidation)
                    ? equityAfter
                    : Math.Min(equityBefore, equityAfter);
                progress.ObserveDay(equity);
                // Each entry fill restarts the tracker at that fill's bar, so the last entry on a
                // bar wins.
                foreach (var f in fills.Where(f => f.Reason == FillReason.Entry))
                {
                    equityDeteriorationAt = f.BarOpenMs;
                    equityDeteriorationOpen = risk.Profile.InitialBalance + realizedBefore;
                    equityDeteriorationLow = 0m;
                }
                // The low starts at zero and only falls: opening balance 50,200 with equity 50,050
                // stores -150 under the entry time; the tracker clears once the position is flat.
                if (equityDeteriorationAt is { } at)
                {
                    equityDeteriorationLow = Math.Min(equityDeteriorationLow, equity - equityDeteriorationOpen);
                    tradeWorst[at] = equityDeteriorationLow;
                    if (execution.Position == null) equityDeteriorationAt = null;
                }
                var outcome = risk.Observe(equity);

                // Added before the strategy runs, so the view's last bar is the bar just closed.
                history.Add((bar, day.AccumulatedAdjustmentTicks, day.Segment));
                // Target fills and stop-type entry fills leave the order of events inside the bar
                // unknown; the flag is stored on the lock and chooses RiskFillUnknown over
                // MaxLossLimit on a breach.
                var fillOrderUnknown = fills.Any(f => f.Reason == FillReason.Target
                    || (f.Reason == FillReason.Entry && f.EntryKind.GetValueOrDefault() == EntryKind.Stop));
                // equityLockAt is reset every day, so at most one lock is recorded per day, at the
                // first bar whose equity reaches the daily floor.
                if (equity <= risk.DailyLossFloor && equityLockAt == null)
                {
                    equityLockAt = bar.OpenTimeMs;
                    locks.Add(new DailyLock(day.Date, bar.OpenTimeMs, equity, fillOrderUnknown));
                }
                if (outcome == RiskOutcome.AccountBreached)
                    return Result(fillOrderUnknown ? RunHalt.RiskFillUnknown : RunHalt.MaxLossLimit, day.Date, bar.OpenTimeMs, execution, risk, locks, progress);

                // The strategy only acts on bars before the cutoff; after a strict lock it is
                // skipped and any new entry is cancelled on each bar.
                if (bar.OpenTimeMs < cutoffMs)
                {
                    if (strict && equityLockAt != null)
                    {
                        execution.CancelEntry();
                        continue;
                    }
                    var currentAccumulated = day.AccumulatedAdjustmentTicks;
                    // Bars are re-priced on demand: a bar stored at 10 accumulated ticks, read on
                    // a day at 25, gets 15 ticks added to each price; checked arithmetic throws on
                    // int overflow instead of wrapping.
                    strategy.OnBarClosed(new ClosedBarsView(history.Count, i =>
                    {
                        var (b, acc, _) = history[i];
                        var adj = checked((int)(currentAccumulated - acc));
                        return b with
                        {
                            Open = checked(b.Open + adj),
                            High = checked(b.High + adj),
                            Low = checked(b.Low + adj),
                            Close = checked(b.Close + adj),
                        };
                    }), execution);
                    // Checked after the strategy acts, so an order or position above the profile
                    // cap halts the run even though the engine also has MaxContracts.
                    if (risk.Profile.MaxContracts is { } max
                        && (execution.PendingEntryQuantity > max || execution.Position?.RemainingQuantity > max))
                        return Result(RunHalt.ContractLimit, day.Date, bar.OpenTimeMs, execution, risk, locks, progress);
                }
            }

            // Outside around-the-clock profiles a position still open after the day's last bar
            // halts the run at that bar's time.
            if (execution.Position != null && !risk.Profile.AroundTheClock)
                return Result(RunHalt.CostedEodPosition, day.Date, day.Bars[^1].OpenTimeMs, execution, risk, locks, progress);
            if (!risk.Profile.AroundTheClock)
                execution.CancelEntry(); // baseline: any unfilled order is cancelled at cutoff
            // The day closes on realized balance; a breach is checked before the exam result, so a
            // day that does both reports MaxLossLimit.
            var close = risk.Profile.InitialBalance + execution.RealizedDollars;
            progress.EndDay(close);
            risk.CloseDay(close);
            if (risk.Outcome == RiskOutcome.AccountBreached) return Result(RunHalt.MaxLossLimit, day.Date, day.Bars[^1].OpenTimeMs, execution, risk, locks, progress);
            if (risk.ExamPassed) return Result(RunHalt.ProfitTargetReached, day.Date, day.Bars[^1].OpenTimeMs, execution, risk, locks, progress);
        }

        // Reaching the end of the series without any stop reports no halt reason.
        return Result(RunHalt.None, null, null, execution, risk, locks, progress);
    }

    /// Session minutes strictly between `previous` and `current` (one bar every 60 s expected),
    /// together with the first of them; minutes outside the session are not counted.
    public static (int Missing, long? FirstMs) MissingMinutes(TradingSession session, long previous, long current)
    {
        var missing = 0;
        long? first = null;
        // Example: previous at 10:00 and current at 10:04 with every minute in session gives 3
        // missing, first at 10:01.
        for (var m = previous + SessionCalendar.MinuteMs; m < current; m += SessionCalendar.MinuteMs)
        {
            if (!SessionCalendar.Contains(session, m)) continue;
            first ??= m;
            missing++;
        }
        return (missing, first);
    }

    /// <summary>
    /// Steps back from the minute before the close until a minute lies in the session; it stops at
    /// the session open even if that minute is outside.
    /// </summary>
    public static long LastMinuteMs(TradingSession session)
    {
        var last = session.CloseMs - SessionCalendar.MinuteMs;
        while (last > session.OpenMs && !SessionCalendar.Contains(session, last)) last -= SessionCalendar.MinuteMs;
        return last;
    }

    /// The profile's cutoff for a session, capped at the session's last minute and moved forward
    /// to the next minute that lies inside the session.
    public static long DayCutoffMs(TradingSession session, AccountProfile profile)
    {
        // A profile without a cutoff gives long.MaxValue here, so the cap makes the cutoff the
        // session's last minute; if no later minute lies in the session, the capped value is
        // returned unchanged.
        var cutoff = Math.Min(CutoffMs(session.Date, profile), session.CloseMs - SessionCalendar.MinuteMs);
        var candidate = cutoff;
        while (candidate < session.CloseMs - SessionCalendar.MinuteMs && !SessionCalendar.Contains(session, candidate))
            candidate += SessionCalendar.MinuteMs;
        return SessionCalendar.Contains(session, candidate) ? candidate : cutoff;
    }

    /// <summary>
    /// Takes 16:45 New York time on the given date and converts it to UTC milliseconds.
    /// </summary>
    public static long TradingCutoffMs(DateOnly date) => TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(16, 45)));

    /// <summary>
    /// A UTC cutoff takes precedence over a New York one; with neither, no cutoff applies.
    /// </summary>
    public static long CutoffMs(DateOnly date, AccountProfile profile) => profile.CutoffUtc is { } utc
        ? new DateTimeOffset(date.ToDateTime(utc), TimeSpan.Zero).ToUnixTimeMilliseconds()
        : profile.CutoffTime is { } newYork
            ? TradingCalendar.NewYorkToUtcMs(date.ToDateTime(newYork))
            : long.MaxValue;

    /// <summary>
    /// A long position is marked at the bar low and a short one at the high; entry 1000, low 990
    /// and quantity 2 give (990 - 1000) times the side value times 2 ticks, each worth TickValue.
    /// </summary>
    public static decimal Equity(Instrument instrument, OpenPosition? position, decimal realized, Bar bar, decimal initialBalance = 50000m)
    {
        var equity = initialBalance + realized;
        if (position == null) return equity;
        var worst = position.Side == TradeSide.Long ? bar.Low : bar.High;
        var ticks = ((long)worst - position.EntryPriceTicks) * (int)position.Side * position.RemainingQuantity;
        return equity + ticks * instrument.TickValue;
    }

    /// <summary>
    /// Builds the result from the engine and progress state at whatever point the run stopped.
    /// </summary>
    private static RunResult Result(
        RunHalt reason, DateOnly? date, long? atMs,
        ExecutionEngine execution, LucidFlex50kRisk risk,
        IReadOnlyList<DailyLock> locks, ReplayProgress progress, string? details = null)
    {
        OpenPositionSnapshot? open = null;
        if (execution.Position is { } position)
        {
            // An open position is priced at the last recorded bar's close and worst price; with no
            // bar recorded, only side, quantity and entry price are kept.
            if (progress.LastBar is { } last)
            {
                var worstPrice = position.Side == TradeSide.Long ? last.Low : last.High;
                var dollarsPerTick = progress.Instrument.TickValue * position.RemainingQuantity * (int)position.Side;
                open = new OpenPositionSnapshot(position.Side, position.RemainingQuantity, position.EntryPriceTicks, last.OpenTimeMs, last.Close, worstPrice,
                    (last.Close - position.EntryPriceTicks) * dollarsPerTick,
                    (worstPrice - position.EntryPriceTicks) * dollarsPerTick);
            }
            else
                open = new OpenPositionSnapshot(position.Side, position.RemainingQuantity, position.EntryPriceTicks, null, null, null, null, null);
        }
        // Closes the halting day's path; after a normal day end this does nothing, because that
        // day was already ended.
        progress.EndDay(risk.Profile.InitialBalance + execution.RealizedDollars);
        var fills = execution.Fills.ToArray();
        var research = ResearchFills(fills, locks);
        // MllAfterDllSameDay is set when a breach happens after that day's daily lock, so the breach comes
        // from trading after the lock.
        var mllAfterDllSameDay = reason is RunHalt.MaxLossLimit or RunHalt.RiskFillUnknown
            && date is { } faultDate && atMs is { } faultAt
            && locks.Any(x => x.Date == faultDate && x.AtBarMs < faultAt);
        // By position, realized minus post-lock P&L goes to ResearchRealizedPnl, the post-lock P&L
        // to EffectedRealizedPnl, its trade count to EffectedFillCount, and the same-day flag to
        // EffectOnly.
        return new RunResult(reason, date, atMs, fills, execution.RealizedDollars, risk.MaxLossFloor,
            locks.ToArray(), progress.MissingTradeMinutes, progress.AmbiguousMissingTradeMinutes,
            progress.FirstDate, progress.LastDate, progress.FirstBarMs, progress.LastBar?.OpenTimeMs, open, details,
            execution.RealizedDollars - research.Pnl, research.Pnl, research.Count, mllAfterDllSameDay,
            progress.OpeningHistoryGaps.ToArray(),
            progress.Days.ToArray(),
            progress.TradeWorst,
            execution.PositionPaths,
            execution.OrderMinutes,
            execution.TapeMinutes,
            execution.RefusedEntries.ToArray(),
            execution.MarginMinutes,
            execution.MarginMinutesWithoutMark,
            execution.FundingsPaid,
            execution.FundingsWithoutMark,
            execution.MarginEntryMinutesUnknown,
            execution.EntriesPlaced
        );
    }

    /// <summary>
    /// An entry counts when it was submitted on a locked trading date at or after the lock bar, or
    /// filled on a locked date strictly after it; it throws for a non-entry fill or a missing
    /// submission time.
    /// </summary>
    public static bool IsResearchEntry(ExecutionFill entry, IReadOnlyList<DailyLock> locks)
    {
        if (entry.Reason != FillReason.Entry) throw new ArgumentException("Not an entry fill", nameof(entry));
        if (entry.EntrySubmittedAtMs is not { } submitted)
            throw new InvalidOperationException("Entry fill has no submission time");
        var submittedDate = TradingCalendar.TradingDate(submitted);
        var filledDate = TradingCalendar.TradingDate(entry.BarOpenMs);
        return locks.Any(x => (x.Date == submittedDate && submitted >= x.AtBarMs)
                              || (x.Date == filledDate && entry.BarOpenMs > x.AtBarMs));
    }

    /// <summary>
    /// Walks fills in order, treating each entry as opening a trade that its following exits close;
    /// a post-lock trade adds every fill's gross minus commission, e.g. entry 3 then exits of 1 and
    /// 2, before the flag clears at zero.
    /// </summary>
    private static (decimal Pnl, int Count) ResearchFills(IReadOnlyList<ExecutionFill> fills, IReadOnlyList<DailyLock> locks)
    {
        var pnl = 0m;
        var count = 0;
        var researchTrade = false;
        int target = 0;
        foreach (var fill in fills)
        {
            if (fill.Reason == FillReason.Entry)
            {
                researchTrade = IsResearchEntry(fill, locks);
                target = fill.Quantity;
                if (researchTrade) count++;
            }
            else
            {
                target -= fill.Quantity;
                // An exit larger than what remains open throws rather than going negative.
                if (target < 0) throw new InvalidOperationException("Exit exceeds entry quantity");
            }
            if (researchTrade) pnl += fill.GrossDollars - fill.CommissionDollars;
            if (target == 0) researchTrade = false;
        }
        return (pnl, count);
    }

    /// <summary>
    /// Collects run-wide tallies and the current day's opening and worst equity for the result.
    /// </summary>
    private sealed class ReplayProgress
    {
        /// <summary>
        /// Null between EndDay and the next BeginDay, so EndDay cannot add the same day twice.
        /// </summary>
        private (DateOnly Date, decimal Open, decimal WorstEquity)? _day;

        public ReplayProgress(Instrument instrument)
        {
            Instrument = instrument;
            OpeningHistoryGaps = [];
            Days = [];
            TradeWorst = [];
        }

        public Instrument Instrument { get; }
        public int MissingTradeMinutes { get; set; }
        public int AmbiguousMissingTradeMinutes { get; set; }
        /// Missing minutes before the first bar of a day that was reached while flat.
        public List<OpeningHistoryGap> OpeningHistoryGaps { get; }
        public List<DayPath> Days { get; }
        public Dictionary<long, decimal> TradeWorst { get; set; }

        public void BeginDay(DateOnly date, decimal open) => _day = (date, open, open);
        public void ObserveDay(decimal equity)
        {
            if (_day is { } day && equity < day.WorstEquity) _day = day with { WorstEquity = equity };
        }
        public void EndDay(decimal close)
        {
            if (_day is not { } day) return;
            // The day's worst also includes its closing balance, so it is never above the close.
            Days.Add(new DayPath(day.Date, day.Open, close, Math.Min(day.WorstEquity, close)));
            _day = null;
        }

        public DateOnly? FirstDate { get; private set; }
        public DateOnly? LastDate { get; private set; }
        public long? FirstBarMs { get; private set; }
        public Bar? LastBar { get; private set; }

        /// <summary>
        /// The first date and bar time are set once; the last date and bar are overwritten on every
        /// call.
        /// </summary>
        public void Record(DateOnly date, Bar bar)
        {
            FirstDate ??= date;
            FirstBarMs ??= bar.OpenTimeMs;
            LastDate = date;
            LastBar = bar;
        }
    }
}
