namespace FuturesTester.Engine.Execution;

/// <summary>How an entry is placed; the names go to the wire in lower case ("market", "limit", "stop").</summary>
public enum EntryKind
{
    /// <summary>Fills at the open of the next processed bar, market slippage against the trader.</summary>
    Market,
    /// <summary>A passive entry at its price: fills when price trades through it, at the maker rate while it rests.</summary>
    Limit,
    /// <summary>Fills once price reaches its level, stop slippage against the trader.</summary>
    Stop,
}
