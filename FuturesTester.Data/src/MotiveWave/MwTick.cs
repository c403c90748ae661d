namespace FuturesTester.Data.MotiveWave;

/// <summary>
/// One raw trade tick as MotiveWave recorded it, with the top of book at that moment. All timestamps
/// are UTC milliseconds; the exchange session calendar is applied at the edges, never stored.
/// </summary>
public readonly record struct MwTick(
    long TimeMs,
    float Price,
    int Size,
    float Bid,
    float Ask,
    int BidSize,
    int AskSize,
    Aggressor Side);
