namespace FuturesTester.Data.Crypto;

/// <summary>Where a coin day's price step came from.</summary>
public enum StepSource
{
    /// <summary>The exchange's tick size of that day.</summary>
    Parameters,
    /// <summary>Found from the day's own prices.</summary>
    Prices,
    /// <summary>Borrowed from the nearest day that has a step.</summary>
    NearDay,
    /// <summary>From the few prices of a thin day.</summary>
    ThinPrices,
}
