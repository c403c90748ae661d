/*
 * Replays bars one at a time so that a strategy sees only bars that have already closed. For each
 * bar in order, the execution engine handles the bar first, and then the strategy gets a view that
 * ends at that bar.
 */
using FuturesTester.Data.Storage;

namespace FuturesTester.Engine.Replay;

public sealed class ClosedBarsView
{
    private readonly Func<Int32, Bar> _get;

    public ClosedBarsView(IReadOnlyList<Bar> source, Int32 count)
        : this(count, i => source[i]) { }

    public ClosedBarsView(Int32 count, Func<Int32, Bar> get)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        Count = count;
        _get = get;
    }

    public Int32 Count { get; }
    public Bar Current => this[Count - 1];

    public Bar this[Int32 index]
    {
        get
        {
            // Any index at or past Count is refused, so a strategy can't read bars after the
            // current one.
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index), "Future bars are unavailable");
            return _get(index);
        }
    }
}

public static class BarReplay
{
    public static void Run(IReadOnlyList<Bar> bars, IBarStrategy strategy, FuturesTester.Engine.Execution.ExecutionEngine execution)
    {
        for (var i = 0; i < bars.Count; i++)
        {
            execution.ProcessBar(bars[i]);
            // The view for bar i covers indices 0..i, so its Current is the bar that was just
            // processed.
            strategy.OnBarClosed(new ClosedBarsView(bars, i + 1), execution);
        }
    }
}
