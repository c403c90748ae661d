namespace FuturesTester.Data.Crypto;

/// <summary>One individual trade, as the exchange wrote it (data.binance.vision/data/spot/daily/trades): the
/// exchange's trade id, the price and size in eight decimals, the moment in epoch milliseconds, and whether
/// the buyer was the maker.</summary>
public readonly record struct RawTrade(long Id, long Price, long Qty, long TimeMs, bool BuyerIsMaker);
