namespace FuturesTester.Data.Crypto;

/// <summary>One settlement as the exchange files report it (data.binance.vision/data/futures/um/monthly/fundingRate):
/// the moment it applies from, the funding interval in whole hours, and the rate.</summary>
public readonly record struct FundingRate(long TimeMs, int IntervalHours, decimal Rate);
