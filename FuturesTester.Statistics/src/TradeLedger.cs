/*
 * Turns an ordered stream of execution fills into one ledger record per trade. Build walks the
 * fills once and keeps at most one trade open. An entry fill starts a record with its planned
 * bracket, risk, research flag and optional per-entry extras looked up by entry minute. Each later
 * exit fill folds its gross and commission into that record until the open quantity reaches zero.
 * TradeRecord then derives net dollars and the R-multiple from those sums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FuturesTester.Data.Calendar;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;

namespace FuturesTester.Statistics;

public sealed record TradeRecord(
    int Segment,
    int Number,
    DateOnly TradingDate,
    TradeSide Side,
    int Quantity,
    EntryKind? EntryKind,
    long SubmittedAtMs,
    long EntryTimeMs,
    int EntryPriceTicks,
    int PlannedEntryPriceTicks,
    int InitialStopPriceTicks,
    IReadOnlyList<ProfitTarget> Targets,
    long? ExitTimeMs,
    FillReason? LastExitReason,
    decimal GrossDollars,
    decimal CommissionDollars,
    decimal RiskDollars,
    bool IsResearch,
    bool StopOnEntryMinute,
    bool IsComplete,
    decimal? WorstOpenDollars = null,
    IReadOnlyList<PositionMinute>? Path = null,
    decimal FundingDollars = 0m)
{
    /// <summary>
    /// Funding is added, so a negative amount lowers net: gross 500, commission 10 and funding -5
    /// give 485.
    /// </summary>
    public decimal NetDollars => GrossDollars - CommissionDollars + FundingDollars;

    /// <summary>
    /// Only a finished trade gets an R-multiple; with net 485 and risk 250 it is 1.94.
    /// </summary>
    public decimal? RMultiple => IsComplete ? NetDollars / RiskDollars : null;
}

public static class TradeLedger
{
    // Pairs each entry with its exits (partial and final); an entry still
    // open at the end of the input yields an incomplete record.
    public static IReadOnlyList<TradeRecord> Build(
        IReadOnlyList<ExecutionFill> fills,
        IReadOnlyList<DailyLock> dailyLocks,
        CostModel costs,
        int segment = 0,
        // Keyed by the trade's entry minute.
        IReadOnlyDictionary<long, decimal>? worstByEntry = null,
        IReadOnlyDictionary<long, List<PositionMinute>>? paths = null)
    {
        var records = new List<TradeRecord>();
        // open is the trade in progress and openQuantity counts its contracts not yet exited, so
        // partial exits can be matched to it.
        TradeRecord? open = null;
        var openQuantity = 0;

        foreach (var fill in fills)
        {
            if (fill.Reason == FillReason.Entry)
            {
                // A second entry before the first trade is fully exited is rejected rather than
                // merged.
                if (open != null)
                    throw new InvalidDataException("Entry fill while a trade is still open");
                var plan = fill.Plan ?? throw new InvalidDataException(
                    $"Entry fill at {fill.BarOpenMs} has no submitted bracket");
                var submittedAt = fill.EntrySubmittedAtMs
                    ?? throw new InvalidDataException($"Entry fill at {fill.BarOpenMs} has no submission time");
                // The record starts with no exit, zero gross and only the entry's commission; exit
                // fills fill in the rest.
                open = new TradeRecord(
                    segment,
                    records.Count + 1,
                    MarketDays.TradingDate(costs.Instrument.Root, fill.BarOpenMs),
                    fill.Side,
                    fill.Quantity,
                    fill.EntryKind,
                    submittedAt,
                    fill.BarOpenMs,
                    fill.PriceTicks,
                    plan.PlannedEntryPriceTicks,
                    plan.InitialStopPriceTicks,
                    plan.Targets,
                    null,
                    null,
                    0m,
                    fill.CommissionDollars,
                    costs.RiskDollars(fill.Side, plan.PlannedEntryPriceTicks,
                        plan.InitialStopPriceTicks, fill.Quantity, fill.BarOpenMs,
                        fill.EntryKind, costs.EntryRests != null && costs.EntryRests.TryGetValue(fill.BarOpenMs, out var rest) ? rest : null),
                    RiskControlledReplay.IsResearchEntry(fill, dailyLocks),
                    false,
                    false,
                    worstByEntry != null && worstByEntry.TryGetValue(fill.BarOpenMs, out var worst) ? worst : null,
                    paths != null && paths.TryGetValue(fill.BarOpenMs, out var path) ? path : null,
                    costs.Fundings != null && costs.Fundings.TryGetValue(fill.BarOpenMs, out var funding) ? funding : 0m);
                openQuantity = fill.Quantity;
                continue;
            }
            if (open == null)
                throw new InvalidDataException($"Exit fill at {fill.BarOpenMs} without an open trade");
            // With 3 contracts entered, an exit of 2 leaves 1 and the trade stays open; a further
            // exit of 1 reaches 0 and closes it, while an exit of 2 would go to -1 and throw.
            openQuantity -= fill.Quantity;
            if (openQuantity < 0)
                throw new InvalidDataException($"Exit fill at {fill.BarOpenMs} exceeds the open quantity");
            // Each exit replaces the record: exit time and reason take the latest fill, money sums
            // accumulate, and StopOnEntryMinute stays true once any stop fills in the entry
            // minute.
            open = open with
            {
                ExitTimeMs = fill.BarOpenMs,
                LastExitReason = fill.Reason,
                GrossDollars = open.GrossDollars + fill.GrossDollars,
                CommissionDollars = open.CommissionDollars + fill.CommissionDollars,
                StopOnEntryMinute = open.StopOnEntryMinute
                    || (fill.Reason == FillReason.Stop
                        && fill.BarOpenMs == open.EntryTimeMs),
                IsComplete = openQuantity == 0
            };
            if (openQuantity == 0)
            {
                records.Add(open);
                open = null;
            }
        }
        // A trade still open when the fills run out is kept with IsComplete false, so its
        // RMultiple is null.
        if (open != null)
            records.Add(open);
        return records;
    }
}
