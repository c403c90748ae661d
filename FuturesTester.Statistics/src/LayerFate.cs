namespace FuturesTester.Statistics;

/// <summary>
/// What the account layer made of one trade.
/// </summary>
public enum LayerFate
{
    /// <summary>Played fully at its own net.</summary>
    Taken,
    /// <summary>Closed by the account at the daily-loss floor.</summary>
    CutAtDailyLimit,
    /// <summary>Closed by the account at the max-loss floor; ends the attempt.</summary>
    CutAtMaxLoss,
    /// <summary>Not played: the rest of the day after the daily limit.</summary>
    Blocked,
    /// <summary>Not played: after the attempt ended or the data ran out.</summary>
    NotPlayed,
    /// <summary>An incomplete trade whose path ended without a cut; its outcome is unknown and the attempt ends.</summary>
    Unknown,
}
