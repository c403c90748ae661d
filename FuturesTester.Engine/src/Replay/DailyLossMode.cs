namespace FuturesTester.Engine.Replay;

/// <summary>
/// What a replay does once the daily loss limit is reached.
/// </summary>
public enum DailyLossMode
{
    /// <summary>Trading goes on; trades after the lock are counted apart as research.</summary>
    Research,
    /// <summary>The engine gets a floor at the day's realized start minus the limit, and the
    /// strategy is no longer called that day after the lock.</summary>
    Strict,
}
