namespace FuturesTester.Data.Crypto;

/// <summary>The trading state of a coin; written by name in symbols.json.</summary>
public enum CoinState
{
    Unknown,
    Trading,
    NotYetTrading,
    Delisted,
}
