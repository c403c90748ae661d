using System.Globalization;
using FuturesTester.Engine.Risk;
using FuturesTester.Levels;

namespace FuturesTester.Web.Lab;

/// <summary>The coin the lab resolved for the operator: the instrument's
/// price step, lot and minimums, the slippage and fee rates, and the margin
/// account's deposit with its margin, liquidation, funding and fee readouts.
/// <para>
/// A <see langword="null"/> liquidation price means none is shown;
/// <c>NoMarginWhy</c> carries the reason when there is no margin readout.</para></summary>
public sealed record LabCoinView(
    decimal Deposit,
    int Leverage,
    decimal SlippagePercent,
    decimal MakerPercent,
    decimal TakerPercent,
    decimal Free,
    decimal PositionMargin,
    double? LiquidationPrice,
    decimal Funding,
    decimal Fees,
    long? NextFundingMs,
    double PriceStep,
    string Asset,
    double Lot,
    long MinLots,
    long LotStep,
    decimal? MinNotional,
    string? NoMarginWhy,
    int Liquidations,
    string? DayNote = null,
    // Funding moments that were not seen. null = none.
    IReadOnlyList<string>? FundingGaps = null,
    // The robot's refusal count and latest reason. null reason = none.
    int RobotRefusals = 0,
    string? RobotRefusal = null,
    // Whether the robot is waiting.
    bool RobotWaits = false);

/// <summary>An account's rule book as the lab server declares it:
/// <c>Kind</c> names the rule set, and the numeric fields are those of the
/// <see cref="AccountProfile"/> the rules were built from.</summary>
public sealed record LabAccountRules(
    string Kind,
    string Name,
    decimal InitialBalance,
    decimal? DailyLossLimit,
    decimal? MaxLossAmount,
    bool TrailingMll,
    decimal? MllLockBalance,
    decimal? ProfitTarget,
    decimal? ConsistencyShare,
    int? MaxContracts,
    // The profile's cutoff as HH:mm, or null when the profile has none.
    string? Cutoff)
{
    /// <summary>Build the rules from the account profile; the cutoff is
    /// written as HH:mm with no timezone.</summary>
    public static LabAccountRules Of(AccountProfile p) => new(
        Kind: p == AccountProfile.LucidFlex50k ? "lucid"
            : p.AroundTheClock ? "binance"
            : p.Canonical == AccountProfile.Unlimited(p.InitialBalance).Canonical ? "none"
            : "custom",
        Name: p.Name,
        InitialBalance: p.InitialBalance,
        DailyLossLimit: p.DailyLossLimit,
        MaxLossAmount: p.MaxLossAmount,
        TrailingMll: p.TrailingMll,
        MllLockBalance: p.MllLockBalance,
        ProfitTarget: p.ProfitTarget,
        ConsistencyShare: p.ConsistencyShare,
        MaxContracts: p.MaxContracts,
        Cutoff: p.CutoffTime?.ToString("HH:mm", CultureInfo.InvariantCulture));
}
