namespace FuturesTester.Web.Lab;

// DTOs for the lab aggregate inspector.

public sealed record LabBigTradeThresholds(int Asia, int Europe, int Us, int AutoDays);

/// <summary>
/// Only Qty is optional; every other field must be supplied, and a null Qty is omitted by nothing
/// here, so callers decide how to show it.
/// </summary>
public sealed record LabBigTrade(
    long T,
    long Ms,
    double Price,
    int Volume,
    string Side,
    string Session,
    double? Qty = null);

/// <summary>
/// All indicators optional.
/// </summary>
public sealed record LabIndicators(
    MedianMode? Median = null,
    VwapAnchor? Vwap = null,
    BollingerSpec? Bollinger = null,
    int? Atr = null);

/// <summary>
/// Positional defaults apply only when arguments are omitted, giving a 20-bar window at 2.0
/// deviations.
/// </summary>
public sealed record BollingerSpec(int Period = 20, double Deviations = 2.0);

/// <summary>
/// Scrub cursor position metadata.
/// </summary>
public sealed record LabCursor(
    long CursorMs,
    string? TradingDate,
    string? Contract,
    long Adjustment,
    int Segment,
    bool AtStart,
    bool AtEnd,
    bool AdjustmentChanged);
