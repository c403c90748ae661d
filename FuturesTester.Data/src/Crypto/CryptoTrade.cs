namespace FuturesTester.Data.Crypto;

/* Агрегированная сделка Binance: время в мс, цена и количество — целые в фиксированной точке,
   BuyerIsMaker — покупатель был мейкером. */
public readonly record struct CryptoTrade(long TimeMs, long Price, long Qty, bool BuyerIsMaker);
