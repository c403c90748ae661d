namespace FuturesTester.Data.Crypto;

/// <summary>Одна монетка в каталоге. State — «Торгуется/Снята/Неизвестно»; Note — человеческими словами, почему.</summary>
public sealed record CoinEntry(
    string Symbol,
    CoinState State,
    bool Supported,
    bool Confirmed,
    string Note,
    bool InExchangeInfo,
    bool InMonthly,
    bool InDaily,
    string? HistoryOf,
    string? ContractType,
    string? UnderlyingType,
    string? QuoteAsset,
    long? OnboardDateMs,
    long? DeliveryDateMs,
    SymbolParams? Params,
    DateTime? DescribedUtc = null);
