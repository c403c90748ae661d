namespace FuturesTester.Engine.Execution;

/// <summary>
/// The side of an order or a position. The values are signs: the code multiplies price
/// differences by <c>(int)Side</c>, so a rising price gains a long and loses a short.
/// </summary>
public enum TradeSide
{
    Long = 1,
    Short = -1,
}
