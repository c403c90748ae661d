/*
 * Bundles the outcome of one replay run: why and when it halted, its fills, its dollar totals, the
 * daily locks, its counters and optional per-day and per-trade paths. The computed properties
 * derive violation counts and same-minute entry/exit statistics from the stored lists, and turn
 * null optional collections into empty ones.
 */
using FuturesTester.Engine.Execution;

namespace FuturesTester.Engine.Replay;

/// <summary>
/// The optional collections default to null and the counters to zero, so callers may omit them.
/// </summary>
public sealed record RunResult(RunHalt Halt, DateOnly? AtDate, long? AtBarMs,
    IReadOnlyList<ExecutionFill> Fills, decimal RealizedDollars, decimal MaxLossFloor,
    IReadOnlyList<DailyLock> DailyLocks, int MissingTradeMinutes, int AmbiguousMissingTradeMinutes,
    DateOnly? ProcessedFromDate, DateOnly? ProcessedThroughDate, long? FirstProcessedBarMs, long? LastProcessedBarMs,
    OpenPositionSnapshot OpenPosition, string HaltDetails, decimal AccountRuleDollars,
    decimal ResearchAfterDllDollars, int ResearchAfterDllTradeCount, bool MllAfterDllSameDay,
    IReadOnlyList<OpeningHistoryGap> OpeningHistoryGaps,
    IReadOnlyList<DayPath>? DayPaths = null,
    IReadOnlyDictionary<long, decimal>? TradeWorst = null,
    IReadOnlyDictionary<long, List<PositionMinute>>? TradePaths = null,
    int OrderMinutes = 0, int TapeMinutes = 0,
    IReadOnlyList<RefusedEntry>? Refused = null,
    int MarginMinutes = 0, int MarginMinutesWithoutMark = 0,
    int FundingsPaid = 0, int FundingsWithoutMark = 0, int MarginEntryMinutesUnknown = 0,
    int EntriesPlaced = 0)
{
    /// <summary>
    /// A null TradePaths yields a new empty dictionary on each read, so readers never see null.
    /// </summary>
    public IReadOnlyDictionary<long, List<PositionMinute>> TradePathsByEntry =>
        TradePaths ?? new Dictionary<long, List<PositionMinute>>();

    public IReadOnlyDictionary<long, decimal> TradeWorstByEntry =>
        TradeWorst ?? new Dictionary<long, decimal>();

    public IReadOnlyList<DayPath> Days => DayPaths ?? Array.Empty<DayPath>();
    /// <summary>
    /// Each daily lock counts as one violation, so StrategyRuleViolated is true as soon as any lock
    /// exists.
    /// </summary>
    public int DailyLossViolationCount => DailyLocks.Count;

    public int PathUncertainDailyLossViolationCount =>
        DailyLocks.Count(x => x.PathUncertain);

    public IReadOnlyList<DateOnly> DailyLossViolationDates =>
        DailyLocks.Select(x => x.Date).ToArray();

    public bool StrategyRuleViolated => DailyLossViolationCount > 0;

    /// <summary>Entry orders that filled in this run</summary>
    public int EntryTradeCount => Fills.Count(f => f.Reason == FillReason.Entry);

    /// <summary>Entry bar times that also closed at least one position on that same minute.</summary>
    public IReadOnlyList<long> SameMinuteStopEntryTimes => Fills
        .Where(f => f.Reason == FillReason.Entry)
        .Select(f => f.BarOpenMs)
        .Intersect(Fills.Where(f => f.Reason is FillReason.Stop or FillReason.Target or FillReason.MarketExit)
            .Select(f => f.BarOpenMs))
        .OrderBy(x => x)
        .ToArray();

    /// <summary>
    /// Intersect keeps distinct times, so this counts minutes, not entries; two entries stopped in
    /// one minute count once.
    /// </summary>
    public int StopOnEntryBarCount => SameMinuteStopEntryTimes.Count;

    /// <summary>
    /// Zero entries give 0 instead of dividing by zero; for example, 1 such minute over 4 entry
    /// fills gives 25.
    /// </summary>
    public decimal StopOnEntryBarPercent =>
        EntryTradeCount == 0 ? 0m : 100m * StopOnEntryBarCount / EntryTradeCount;
};
