namespace FuturesTester.Statistics.Discovery;

/// <summary>
/// What a discovery run concluded. Saved by name in the state file, so the names are a file format.
/// </summary>
public enum DiscoveryVerdict
{
    /// <summary>No verdict yet: the run is still going, or was cut short.</summary>
    None,
    /// <summary>The chosen set held on every check.</summary>
    Works,
    /// <summary>It holds, but the final part had already been looked at.</summary>
    FinalSeen,
    /// <summary>Not confirmed on the final check.</summary>
    NotConfirmed,
    /// <summary>It does not hold: fitted to the past.</summary>
    Overfit,
    /// <summary>No edge found.</summary>
    NoEdge,
    /// <summary>The run failed.</summary>
    Error,
    /// <summary>Rejected: no combination made enough trades.</summary>
    RejectedNoTrades,
}
