namespace FuturesTester.Engine.Execution;

/// <summary>Why a fill happened; the names are shown to the user as they stand.</summary>
public enum FillReason
{
    /// <summary>The entry filled; only this fill carries the entry kind, submission time and plan.</summary>
    Entry,
    /// <summary>The protective stop filled, wherever it had been moved to.</summary>
    Stop,
    /// <summary>A profit-target leg filled.</summary>
    Target,
    /// <summary>The position was closed at market by <see cref="ExecutionEngine.ExitMarket"/>.</summary>
    MarketExit,
    /// <summary>The position was closed at the daily-loss floor set with <see cref="ExecutionEngine.SetDailyLossFloor"/>.</summary>
    DailyLossFloor,
    /// <summary>The isolated margin of the position ran out.</summary>
    Liquidation,
}
