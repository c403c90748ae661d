/*
 * Bundles account state, money figures, limits, the open position, any pending order, trades,
 * markers and cost settings into one immutable positional record that compares by value.
 */
namespace FuturesTester.Web.Lab;

/// <summary>
/// The last four parameters default to null, so callers may omit them in order from the end.
/// </summary>
public sealed record LabAccountView(
    bool Started,
    string Status,
    string Halt,
    bool Strict,
    decimal Balance,
    decimal OpenPnl,
    decimal Equity,
    decimal DayPnl,
    decimal? DailyLossLimit,
    bool DayLocked,
    decimal? MllFloor,
    decimal Profit,
    decimal? ProfitTarget,
    decimal BestDay,
    decimal? ConsistencyShare,
    string PassedOn,
    int ClosedDays,
    LabPosition? Position,
    LabPending? Pending,
    IReadOnlyList<LabTradeView> Trades,
    IReadOnlyList<LabMarker> Markers,
    string? CannotTrade,
    decimal TickValue,
    decimal CommissionPerSide,
    int StopSlippageTicks,
    int MaxContracts,
    int Actions,
    string? Robot = null,
    string? RobotError = null,
    LabAccountRules? Rules = null,
    LabCoinView? Coin = null);
