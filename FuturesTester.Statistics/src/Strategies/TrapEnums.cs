namespace FuturesTester.Statistics.Strategies;

// The member names are saved as text in the strategy parameters and read back by name.

/// <summary>Which traps the box strategy trades.</summary>
public enum TrapSides
{
    /// <summary>Traps up (sell) and down (buy).</summary>
    Both,
    /// <summary>Only traps up: a sell.</summary>
    Up,
    /// <summary>Only traps down: a buy.</summary>
    Down,
}

/// <summary>How the box strategy enters.</summary>
public enum TrapEntry
{
    /// <summary>At market right after the trap is confirmed.</summary>
    Confirm,
    /// <summary>An order at the edge of the box the run came from.</summary>
    Edge,
    /// <summary>An order at the middle of the box.</summary>
    Middle,
}

/// <summary>Where the box strategy puts its stop.</summary>
public enum TrapStop
{
    /// <summary>Beyond the run's extreme plus a buffer.</summary>
    Extreme,
    /// <summary>StopAtr times the ATR from the entry.</summary>
    Atr,
}

/// <summary>What the box strategy aims at.</summary>
public enum TrapTarget
{
    Edge,
    Middle,
    Level,
    MedianDay,
    MedianWeek,
    MedianMonth,
    Vwap,
    R,
}

/// <summary>How a strategy sizes its position.</summary>
public enum TrapSizing
{
    /// <summary>As many contracts as fit in the dollar risk.</summary>
    Risk,
    /// <summary>A fixed number of contracts.</summary>
    Contracts,
}
