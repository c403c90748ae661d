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

/// <summary>One box or trap as the snapshot reports it.</summary>
/// <param name="Kind">Whether it is a box or a trap.</param>
/// <param name="Side">The trap side, none for boxes.</param>
/// <param name="Start">First bar the box uses.</param>
/// <param name="End">Last bar the box uses.</param>
/// <param name="StartMs">Open time of the first bar of the box.</param>
/// <param name="EndMs">Open time of the last bar of the box.</param>
/// <param name="Top">The top price line.</param>
/// <param name="Bottom">The bottom price line.</param>
/// <param name="Alive">False once a run outside it became a new box.</param>
/// <param name="Live">Whether it is a trap still pending at the last bar.</param>
/// <param name="Decided">The bar that decided it: for a box the bar that replaced it, for a trap its last bar.</param>
/// <param name="Highs">Touches of the top within one tolerance.</param>
/// <param name="Lows">Touches of the bottom within one tolerance.</param>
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

/// <summary>
/// The tracker's view after the latest bar: the current box, the run
/// pending outside it, and what the latest bar did. The fields describe the
/// bar last fed; <see cref="BoxEvent.TrapConfirmed"/> also names the trap
/// that bar finished.
/// </summary>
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
