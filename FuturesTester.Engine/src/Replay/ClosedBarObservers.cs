/*
 * Passes each closed-bar notification on to several observers in array order, and For combines an
 * optional levels observer with a strategy that itself observes closed bars.
 */
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Replay;

public sealed class ClosedBarObservers : IClosedBarObserver
{
    private readonly IClosedBarObserver[] _observers;

    public ClosedBarObservers(params IClosedBarObserver[] observers) => _observers = observers;

    public void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
    {
        foreach (var observer in _observers)
            observer.OnBarClosed(bar, session, segment, accumulatedAdjustmentTicks);
    }

    /// <summary>
    /// Returns null only when levels is null and the strategy is not an observer; with both
    /// present, levels is notified before the strategy.
    /// </summary>
    public static IClosedBarObserver? For(IClosedBarObserver? levels, IBarStrategy strategy)
        => strategy is IClosedBarObserver attached
            ? levels == null ? attached : new ClosedBarObservers(levels, attached)
            : levels;
}
