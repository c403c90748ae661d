namespace FuturesTester.Data.Crypto;

/// <summary>
/// Минутный бар в целых единицах: время открытия (мс, UTC), O,H,L,C, объем,
/// объем покупок тейкеров и число сделок.
/// </summary>
public readonly record struct CryptoBar(
    long OpenTimeMs, long Open, long High, long Low, long Close,
    long Volume, long TakerBuyVolume, long Trades)
{
    /// <summary>цены и объемы согласованы между собой; без объема нет и сделок</summary>
    public bool IsConsistent =>
        Low <= High && Low <= Math.Min(Open, Close) && High >= Math.Max(Open, Close)
        && Volume >= 0 && TakerBuyVolume >= 0 && TakerBuyVolume <= Volume
        && Trades >= 0 && (Volume > 0 || Trades == 0);
}
