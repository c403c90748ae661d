namespace FuturesTester.Levels.Boxes;

/// <summary>
/// Defaults: a range must hold 12 bars, volatility uses a 14-bar window.
/// </summary>
public sealed record BoxOptions(
    int AcceptBars = 12,
    double Tolerance = 0.3,
    double Back = 0.25,
    int AtrPeriod = 14)
{
    /// <summary>
    /// Shared instance of the all-default options; records are immutable, so callers can reuse it
    /// instead of allocating new defaults.
    /// </summary>
    public static BoxOptions Frozen { get; } = new();
}

public sealed record BoxRecord(
    BoxKind Kind,
    BoxSide Side,
    int Start,
    int End,
    long StartMs,
    long EndMs,
    int Top,
    int Bottom,
    bool Alive,
    bool Live,
    int? Decided,
    int Highs,
    int Lows);

public sealed record BoxState(
    int BarIndex,
    long BarMs,
    int BoxStart,
    long BoxStartMs,
    int Top,
    int Bottom,
    bool Setting,
    BoxSide RunSide,
    int RunStart,
    int RunBars,
    int? RunExtreme,
    int Highs,
    int Lows,
    BoxEvent Event,
    BoxRecord? Trap);
