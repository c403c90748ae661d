using FuturesTester.Data.Crypto;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Levels;

namespace FuturesTester.Statistics;

/// <summary>
/// How every attempt/override/replay of one audit run executes. Each audit method used to copy this trio (commission + two
/// slippage ticks) into its own request records; this is one shape for them. Defaults: $0.50 commission, a tick of slippage on
/// every stop and market exit — the simulator's realistic fill, not the frictionless one.
/// </summary>
public sealed record RunSettings(
    string Root,
    Instrument Instrument,
    decimal CommissionPerSide = 0.50m,
    int StopSlippageTicks = 1,
    int MarketSlippageTicks = 1,
    DailyLossMode DailyLossMode = DailyLossMode.Research,
    AccountProfile? Account = null,
    Func<long, int>? OrderStepAt = null, // per-session order size (ES's 2020 deleverage); null = the fixed 1-contract default
    Func<ITradeTape>? Tape = null, // a fresh trade tape per run — see ExecutionEngine's comment on why it's a factory
    PercentFees? Fees = null, // crypto's maker/taker schedules on top of CommissionPerSide — see ExecutionEngine.Fees
    decimal? SlippageRate = null, // proportional slippage for zero-tick venues — see ExecutionEngine.SlippageRate
    Func<long, OrderLimits>? LimitsAt = null, // per-session order limits (crypto filter eras) — see ExecutionEngine.LimitsAt
    IReadOnlyList<FundingPoint>? Fundings = null, // crypto perpetual funding — see ExecutionEngine.Fundings
    IsolatedMargin? Margin = null) // crypto isolated-margin life — see ExecutionEngine.Margin
{
    /// <summary>Futures run a small model account; crypto runs its own profile (FlexProfile.CryptoAccount), which flows in through
    /// Account like a clone's does. The queries read money (firm caps and margin floor) off the same profile.</summary>
    public AccountProfile Profile => Account ?? AccountProfile.LucidFlex50k;

    /// <summary>A fresh ExecutionEngine carrying every knob — each Run site had this block inline.</summary>
    public ExecutionEngine NewEngine() => new(Instrument, CommissionPerSide, StopSlippageTicks, MarketSlippageTicks)
    {
        OrderStepAt = OrderStepAt,
        Tape = Tape?.Invoke(),
        Fees = Fees,
        SlippageRate = SlippageRate,
        LimitsAt = LimitsAt,
        Fundings = Fundings,
        Margin = Margin,
        // Backstop only: the firm accounts exit long before a position grows this large, and a 4-digit-contract position would
        // overflow the rust core's solver (fixed-point P&L in tenths). Futures keep their 40-contract cap; the cap is still a
        // persisted fact (each run's MaxContracts lands in results.db), so crypto uses the widest value the core can carry —
        // finite and honest, not unbounded.
        MaxContracts = Instrument.Calendar == CalendarGroup.Crypto ? int.MaxValue : 40
    };
}

/// <summary>
/// One segment's setup, named once. TrailingLossFloorSegment interleaved two identical straight-line paths behind its test seam
/// — the only difference is which LevelsService/reset date reach the attempt. One type here collapses that branch; the seam
/// argument value and the persisted wire text are unchanged (the charge harness calls it directly).
/// </summary>
public sealed record SegmentContext(int Index, DateOnly FirstDate, LevelsService Levels, DateOnly? LevelHistoryResetDate);

/// <summary>Everything a simulated attempt decided, enough to report it, re-trade it efficiently, and explore it.</summary>
public sealed record SegmentResult(int Index, DateOnly FirstDate, AttemptEnd End, RunResult Run, IReadOnlyList<TradeRecord> Trades, DateOnly? LevelHistoryResetDate);
