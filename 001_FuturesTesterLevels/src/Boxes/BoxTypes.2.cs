// Boxes and traps: consolidation ranges and the breakout attempts that
// reversed back into them. Prices are integer ticks and timestamps are UTC
// milliseconds.

using FuturesTester.Data.Storage;

namespace FuturesTester.Levels.Boxes;

/// <summary>Whether a record is a box or a trap.</summary>
public enum BoxKind
{
    /// <summary>A consolidation range.</summary>
    Box,
    /// <summary>A breakout attempt that reversed back inside the box.</summary>
    Trap,
}

/// <summary>The side of a trap.</summary>
public enum BoxSide
{
    /// <summary>
    /// Used for boxes and for a state with no pending run.
    /// </summary>
    None,
    /// <summary>The run closed above the box.</summary>
    Up,
    /// <summary>The run closed below the box.</summary>
    Down,
}

/// <summary>
/// What the latest bar did: nothing, started the first box, started a run
/// outside the box, confirmed a trap by closing back inside, or held the
/// run long enough for it to become a new box.
/// </summary>
public enum BoxEvent
{
    /// <summary>
    /// A bar that extends the box or continues a run reports None.
    /// </summary>
    None,
    /// <summary>
    /// Reported only for the first bar fed.
    /// </summary>
    BoxStarted,
    RunStarted,
    TrapConfirmed,
    /// <summary>
    /// Also the point where the old box stops being alive and gets its Decided bar.
    /// </summary>
    NewBoxAccepted,
}

/// <summary>One box or trap as the snapshot reports it.</summary>
/// <param name="Kind">Whether it is a box or a trap.</param>
/// <param name="Side">The trap side, none for boxes.</param>
/// <param name="StartBar">First bar the box uses.</param>
/// <param name="EndBar">Last bar the box uses.</param>
/// <param name="StartTimeMs">Open time of the first bar of the box.</param>
/// <param name="EndTimeMs">Open time of the last bar of the box.</param>
/// <param name="Top">The top price line.</param>
/// <param name="Bottom">The bottom price line.</param>
/// <param name="Alive">False once a run outside it became a new box.</param>
/// <param name="Live">Whether it is a trap still pending at the last bar.</param>
/// <param name="Decided">The bar that decided it: for a box the bar that replaced it, for a trap its last bar.</param>
/// <param name="Above">Touches of the top within one tolerance.</param>
/// <param name="Below">Touches of the bottom within one tolerance.</param>
public sealed record BoxRecord(
    BoxKind Kind, BoxSide Side,
    int StartBar, int EndBar, long StartTimeMs, long EndTimeMs,
    int Top, int Bottom,
    bool Alive, bool Live, int? Decided, int Above, int Below);

/// <summary>
/// The tracker's view after the latest bar: the current box, the run
/// pending outside it, and what the latest bar did. The fields describe the
/// bar last fed; <see cref="BoxEvent.TrapConfirmed"/> also names the trap
/// that bar finished.
/// </summary>
public sealed record BoxState(
    int LastBar, long LastTimeMs,
    int BoxStart, long BoxStartMs, int Top, int Bottom, bool Accepted,
    BoxSide RunSide, int RunStart, int RunCount, int? TrapHigh,
    int Above, int Below,
    BoxEvent Happened, BoxRecord? Trap);
