/*
 * Immutable records that carry price levels and an open position, with times stored as millisecond
 * longs alongside date strings.
 */
namespace FuturesTester.Web.Lab;

public sealed record LabLevel(
    string Period,
    string Kind,
    int PriceTicks,
    double Price,
    string Status,
    bool IsProvisional,
    bool DisplayOnly,
    long StartMs,
    string Date,
    int Bodies,
    int Wicks,
    long EndMs,
    string EndDate);

/// <summary>
/// Groups levels for one cursor time with readiness flags, per-period history counts and a warning.
/// </summary>
public sealed record LabLevels(
    long CursorMs,
    IReadOnlyList<LabLevel> Levels,
    bool Ready,
    bool HistoryComplete,
    int DailyHistory,
    int WeeklyHistory,
    int MonthlyHistory,
    string Warning);

/// <summary>
/// NewStop, NewTarget and Closing default to null and false, so they may be omitted when
/// constructing.
/// </summary>
public sealed record LabPosition(
    string Side,
    int Quantity,
    double Entry,
    double Stop,
    double? Target,
    decimal OpenPnl,
    double? NewStop = null,
    double? NewTarget = null,
    bool Closing = false);
