namespace FuturesTester.Statistics.Strategies;

public sealed partial record BoxTrapOptions
{
    /// <summary>
    /// Set up for a coin: the stop buffer is given in percent of the price, which only a coin uses.
    /// </summary>
    public bool Coin => StopBufferPercent is not null;
}
