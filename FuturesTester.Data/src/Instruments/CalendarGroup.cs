namespace FuturesTester.Data.Instruments;

/// <summary>The session calendar an instrument trades on; equal values share one timeline.</summary>
public enum CalendarGroup
{
    /// <summary>CME equity-index futures.</summary>
    EquityIndex,
    /// <summary>COMEX metals.</summary>
    Metals,
    /// <summary>Coins: open around the clock, the day is the UTC day.</summary>
    Crypto,
}
