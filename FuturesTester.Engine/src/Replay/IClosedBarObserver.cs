using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Replay;

/// <summary>
/// Receives each closed minute bar in raw contract prices, with the day's segment and accumulated
/// roll adjustment; an implementer starts over on a new segment and shifts what it stored when the
/// adjustment changes.
/// </summary>
public interface IClosedBarObserver
{
    void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks);
}
