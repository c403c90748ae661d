namespace FuturesTester.Data.Crypto;

/// <summary>Агрегированная сделка в целых единицах цены и количества.</summary>
public readonly record struct AggTrade(
    long Id, long Price, long Qty, long FirstTradeId, long LastTradeId, long TimeMs, bool BuyerIsMaker);
