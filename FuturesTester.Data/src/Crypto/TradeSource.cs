namespace FuturesTester.Data.Crypto;

/// <summary>
/// Which Binance archive file a stored trade day came from; written as an int in the header of
/// every .t2 file, so the values are part of that format (0 is the format version of the other files).
/// </summary>
public enum TradeSource
{
    /// <summary>The aggTrades archive.</summary>
    Aggregated = 1,
    /// <summary>The trades archive, one row per fill.</summary>
    Raw = 2,
}
