/*
 * Immutable records carrying chart data for levels, fills and trades, with every price held as an
 * integer tick count.
 */
namespace FuturesTester.Web;

public sealed record ChartLevel(
    string Period,
    string Kind,
    int PriceTicks,
    string Status,
    bool IsProvisional,
    bool DisplayOnly);

public sealed record ChartFill(
    long TimeMs,
    int PriceTicks,
    int Quantity,
    string Side,
    string Reason);

/// <summary>
/// Exit time, stop and target are nullable so they can be absent, while RealizedDollars is a
/// decimal amount rather than ticks.
/// </summary>
public sealed record TradeView(
    int Number,
    string Side,
    int Quantity,
    long EntryTimeMs,
    long? ExitTimeMs,
    int EntryPriceTicks,
    int? StopPriceTicks,
    int? TargetPriceTicks,
    decimal RealizedDollars,
    bool IsOpen);
