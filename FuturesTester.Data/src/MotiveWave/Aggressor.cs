namespace FuturesTester.Data.MotiveWave;

/// <summary>
/// The side that took liquidity in a trade. Stored as one byte in every .t1.gz tick record, so the
/// values are part of that file format; 0 means no side, so a default tick has none.
/// </summary>
public enum Aggressor : byte
{
    Unknown = 0,
    Buy = 1,
    Sell = 2,
}
