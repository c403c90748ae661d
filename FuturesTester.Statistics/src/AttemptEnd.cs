namespace FuturesTester.Statistics;

/// <summary>
/// How one account attempt (a segment of the run, or an attempt of the account layer) ended.
/// </summary>
public enum AttemptEnd
{
    /// <summary>The data ran to the last requested date; ends the chain of attempts.</summary>
    ReachedEnd,
    /// <summary>The exam profit target was reached.</summary>
    Passed,
    /// <summary>A pass with a research trade (taken after the daily limit) on the path; not a real pass.</summary>
    PassedOnResearchPath,
    /// <summary>The max-loss floor was breached.</summary>
    MaxLossBreached,
    /// <summary>A breach after a same-day daily-limit violation or with research trades; not an ordinary breach.</summary>
    MaxLossAfterResearch,
    /// <summary>Stopped by the data (a source break, a gap, a closed market) or, in the layer, an open trade whose path ended.</summary>
    InterruptedByData,
    /// <summary>The risk fill could not be determined.</summary>
    RiskFillUnknown,
    /// <summary>Any other halt (the strategy failed); ends the chain of attempts.</summary>
    StrategyError,
}
