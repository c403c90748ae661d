namespace FuturesTester.Engine.Replay;

/// <summary>
/// Why a replay stopped; None is a run that reached the end of its series.
/// </summary>
public enum RunHalt
{
    None,
    /// <summary>A day of the series has no bars.</summary>
    DataUnavailable,
    /// <summary>A day ends early or misses more than three minutes inside the session.</summary>
    DataGap,
    /// <summary>Execution or an observer refused the data.</summary>
    DataError,
    MaxLossLimit,
    /// <summary>The max-loss breach came on a bar whose order of fills is unknown.</summary>
    RiskFillUnknown,
    ContractLimit,
    /// <summary>A position was still open after the day's last bar.</summary>
    CostedEodPosition,
    ProfitTargetReached,
}
