using System.Runtime.CompilerServices;

namespace FuturesTester.Engine.Execution;

/// <summary>One aggregated trade off the public tape, taker direction included.</summary>
public readonly record struct TapeTrade(
    long TimeMs,
    int Price,
    long Qty,
    bool BuyerIsMaker = false);

/// <summary>
/// The maker and taker fee rates a strategy reads off its instrument, flattened
/// so this assembly never touches the data contract.
/// </summary>
public sealed record PercentFees(decimal Maker, decimal Taker)
{
    /// <summary>
    /// Binance USDT-margined Futures, regular (non-VIP) account: 0.0002 maker,
    /// 0.0005 taker.
    /// </summary>
    public static PercentFees BinanceRegular { get; } = new(0.0002m, 0.0005m);
}

/// <summary>
/// An entry the executor refused, and the arithmetic that refused it.
/// </summary>
public sealed record RefusedEntry(
    long AtMs, TradeSide Side, EntryKind Kind, int Quantity, string Why,
    decimal Sum = 0m, decimal? Need = null, decimal? Free = null);

/// <summary>
/// A placed entry waiting for its level to trade. Lives in the engine and only
/// graduates to an <see cref="OpenPosition"/> once a fill is simulated.
/// </summary>
internal sealed record PendingEntry(
    EntryRequest Request,
    long ActiveFromMs,
    long SubmittedAtMs,
    int PlannedEntryPriceTicks,
    bool Marketable = false);
