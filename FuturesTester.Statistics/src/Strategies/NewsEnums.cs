namespace FuturesTester.Statistics.Strategies;

// The member names are saved as text in the strategy parameters and read back by name.

/// <summary>How the news strategy leaves a trade.</summary>
public enum NewsExit
{
    /// <summary>By the clock, ExitMinutes after the news.</summary>
    Time,
    /// <summary>A limit at the nearest level, else by the clock.</summary>
    Level,
}

/// <summary>Where the news strategy puts its stop.</summary>
public enum NewsStop
{
    /// <summary>No real stop: only a far emergency stop.</summary>
    None,
    /// <summary>Beyond the nearest level.</summary>
    Level,
}
