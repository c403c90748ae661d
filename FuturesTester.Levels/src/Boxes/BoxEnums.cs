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
