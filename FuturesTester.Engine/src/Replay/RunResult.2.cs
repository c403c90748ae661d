/*
 * Holds the outcome of one risk-controlled replay: why and when it stopped, the fills, realized
 * and split P&L, daily locks, missing-minute counts, and the per-day, per-trade and per-minute
 * traces from the replay and the execution engine.
 */
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;

namespace FuturesTester.Engine.Replay;

/// <summary>
/// RiskControlledReplay.Result fills every member by position, so reordering members of the same
/// type, such as the decimal? P&amp;L pair, would swap their values silently.
/// </summary>
public sealed record RunResult(
    RunHalt Reason,
    DateOnly? HaltDate,
    long? HaltAtMs,
    IReadOnlyList<ExecutionFill> Fills,
    decimal RealizedPnl,
    decimal MaxLossFloor,
    IReadOnlyList<DailyLock> ConsNegLocks,
    int MissingTradeMinutes,
    int AmbiguousMissingTradeMinutes,
    DateOnly? FirstDate = null,
    DateOnly? LastDate = null,
    long? FirstBarMs = null,
    long? LastBarMs = null,
    OpenPositionSnapshot? Open = null,
    string? Details = null,
    decimal? ResearchRealizedPnl = null,
    decimal? EffectedRealizedPnl = null,
    int EffectedFillCount = 0,
    bool EffectOnly = false,
    IReadOnlyList<OpeningHistoryGap>? OpeningHistoryGaps = null,
    IReadOnlyList<DayPath>? Days = null,
    IReadOnlyDictionary<long, decimal>? TradeWorstUpl = null,
    IReadOnlyList<PositionPathMinute>? Minutes = null,
    IReadOnlyList<OrderTimestamp>? Orders = null,
    IReadOnlyList<TapeMinute>? Tape = null,
    IReadOnlyList<RefusedEntry>? Refused = null,
    IReadOnlyList<MarginResearchMinute>? MarginMinutes = null,
    int MarginMinutesWithoutMark = 0,
    IReadOnlyList<FundingPayment>? FundingsPaid = null,
    int FundingsWithoutMark = 0,
    bool MarginEntryMinutesUnknown = false,
    int EntriesPlaced = 0);
