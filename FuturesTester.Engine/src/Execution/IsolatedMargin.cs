using FuturesTester.Data.Crypto;

namespace FuturesTester.Engine.Execution;

/// <summary>
/// Изолированная маржа: плечо, тиры поддержки, ставка ликвидационного сбора, баланс и марк-цена по
/// минуте.
/// </summary>
public sealed record IsolatedMargin(
    int Leverage, IReadOnlyList<MarginTier> Tiers, decimal LiquidationFeeRate, decimal Balance,
    Func<long, MarkMinute?> MarkAt)
{
    public const int DefaultLeverage = 10;

    /// <summary>Тир по номиналу позиции по марк-цене.</summary>
    public MarginTier TierOf(decimal notional)
    {
        foreach (var tier in Tiers)
        {
            // Tiers must be ordered by rising cap; the first tier whose cap exceeds the notional
            // wins, so a notional equal to a cap falls to the next tier.
            if (notional < tier.NotionalCap) return tier;
        }
        // A notional at or above every cap takes the last tier; an empty list throws here.
        return Tiers[^1];
    }

    /// <summary>Цена ликвидации: <c>(кошелёк + добор тира − сторона·монеты·цена входа) / (монеты·ставка поддержки − сторона·монеты)</c>.</summary>
    public static decimal LiquidationPrice(int side, decimal coins, decimal entry, decimal wallet,
        MarginTier tier) =>
        (wallet + tier.MaintenanceAmount - side * coins * entry) /
        (coins * tier.MaintenanceRate - side * coins);
}
