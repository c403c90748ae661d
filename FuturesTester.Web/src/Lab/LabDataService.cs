using FuturesTester.Levels;

namespace FuturesTester.Web.Lab;

/// One OHLCV candle as far as the lab UI is concerned. Short field names keep
/// the single /lab/data payload reasonably small.
public sealed record LabBar(
    long T,          // bar open time, epoch ms
    double O,
    double H,
    double L,
    double C,
    long V);         // volume

/// <summary>
/// Indicator line for the chart, aligned bar-for-bar with the candles it is drawn over. V and Break
/// are read at the same index as Bars, so both arrays must have exactly one entry per bar in that
/// order.
/// </summary>
public sealed record LabSeries(
    string Name,
    double?[] V,     // one entry per bar, null while the indicator is warming up
    bool[] Break);   // true = don't join the line to the previous point (detached levels)

/// <summary>
/// One timeframe's worth of chart data sent in a single payload. BigTradesFromMs, BigTradesNote and
/// BigTradesThresholds describe the BigTrades scan and go together with it; Profiles, when present,
/// stay oldest first.
/// </summary>
public sealed record LabBars(
    string Tf,
    IReadOnlyList<LabBar> Bars,
    bool LastIsForming,
    bool MoreHistory,
    long CursorMs,
    long SegmentStartMs,         // where "all data" begins
    string Contract,
    IReadOnlyList<LabSeries> Series,
    IReadOnlyList<LabBigTrade>? BigTrades = null,
    long? BigTradesFromMs = null,       // epoch-ms of the window start, set when BigTrades is non-null
    string? BigTradesNote = null,        // "NQM6 @2026-05-01T00:00:00Z" / "q_NQU6_20260508_145030" / "post-ts_event data" / null
    LabBigTradeThresholds? BigTradesThresholds = null, // what got scanned — null when BigTrades is
    IReadOnlyList<LabProfile>? Profiles = null);       // completed session/day volume profiles, oldest first

/// <summary>A volume-profile histogram over an epoch-ms range — one session ("sess")
/// or one day ("day"). V[i] is total volume in the price bin starting at From + i*Bin.</summary>
public sealed record LabProfile(
    string Kind,
    long StartMs,
    long EndMs,
    bool Current,   // the in-progress session/day, recomputed — not a frozen one
    double From,
    double Bin,
    double[] V,
    double Poc,
    double Vah,
    double Val,
    int Bars);      // 1m bars the range spans — how much data backs it
