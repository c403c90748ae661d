/*
 * Feeds minute bars into BoxTracker with AcceptBars 3 and checks the event each bar produces. In
 * the first test, four bars form a box and a close above it starts a run. The next bar closes back
 * inside, confirming a trap, and the box lives on. In the second test, a run held outside for
 * three bars replaces the box. Snapshot lists the box and trap records with their alive flags and
 * decision bars.
 */
using FuturesTester.Data.Storage;
using FuturesTester.Levels.Boxes;

namespace FuturesTester.Tests.Levels;

public class BoxTrackerTests
{
    private static readonly BoxOptions Options = new(AcceptBars: 3);

    /// <summary>
    /// Each bar's time is one minute after the last, based on the tracker's Count.
    /// </summary>
    private static BoxState[] Feed(BoxTracker tracker, params (int O, int H, int L, int C)[] bars) =>
        bars.Select(b => tracker.Add(new Bar((tracker.Count + 1) * 60_000L, b.O, b.H, b.L, b.C, 1))).ToArray();

    [Fact]
    public void Close_back_inside_the_box_confirms_a_trap_and_the_box_survives()
    {
        var tracker = new BoxTracker(Options);
        var states = Feed(tracker,
            (100, 106, 99, 105), (105, 106, 100, 101), (101, 105, 100, 104), (104, 105, 101, 102),
            (102, 112, 102, 111),   // closes above the box: a run starts
            (111, 113, 103, 103));  // back below 105 - 0.25 * 5: trap

        Assert.Equal([BoxEvent.BoxStarted, BoxEvent.None, BoxEvent.None, BoxEvent.None, BoxEvent.RunStarted, BoxEvent.TrapConfirmed],
            states.Select(s => s.Event));
        // The run's extreme is the 112 high of bar 4.
        Assert.Equal((BoxSide.Up, 112), (states[4].RunSide, states[4].RunExtreme));
        var trap = states[5].Trap!;
        // The box is 100 to 105, height 5, so the trap line is 105 − 0.25 × 5 = 103.75. The close
        // of 103 confirms the trap, spanning bars 4–5 up to the run's 113 high.
        Assert.Equal((BoxKind.Trap, BoxSide.Up, 4, 5, 113, 105), (trap.Kind, trap.Side, trap.Start, trap.End, trap.Top, trap.Bottom));
        Assert.Equal((0, 100), (states[5].BoxStart, states[5].Bottom));

        var records = tracker.Snapshot();
        Assert.Equal([BoxKind.Box, BoxKind.Trap], records.Select(r => r.Kind));
        Assert.True(records[0].Alive);
        // A bar timed at the first minute, earlier than the last bar, is rejected.
        Assert.Throws<InvalidDataException>(() => tracker.Add(new Bar(60_000L, 100, 101, 99, 100, 1)));
    }

    [Fact]
    public void Run_held_outside_for_accept_bars_becomes_the_new_box()
    {
        var tracker = new BoxTracker(Options);
        var states = Feed(tracker,
            (100, 106, 99, 105), (105, 106, 100, 101), (101, 105, 100, 104), (104, 105, 101, 102),
            (102, 116, 102, 115), (115, 118, 114, 117), (117, 119, 116, 118));

        Assert.Equal(BoxEvent.NewBoxAccepted, states[^1].Event);
        Assert.Equal((4, 118, 102), (states[^1].BoxStart, states[^1].Top, states[^1].Bottom));
        var records = tracker.Snapshot();
        // The old box dies, decided at bar 6, the third bar closing outside.
        Assert.Equal((false, 6), (records[0].Alive, records[0].Decided));
        Assert.Equal((true, 4), (records[1].Alive, records[1].Start));
    }
}
