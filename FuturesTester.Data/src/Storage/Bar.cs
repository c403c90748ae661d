using FuturesTester.Data.MotiveWave;

namespace FuturesTester.Data.Storage;

/// <summary>One price bar: open time in milliseconds, four prices and the traded volume.</summary>
public readonly record struct Bar(long OpenTimeMs, int Open, int High, int Low, int Close, long Volume)
{
    /// <summary>Low and High bound Open and Close, and the volume is not negative.</summary>
    public bool IsConsistent => Low <= High && Low <= Math.Min(Open, Close)
                                            && High >= Math.Max(Open, Close) && Volume >= 0;
}

/// <summary>One trade: time, price and size, the top-of-book quote in effect when it
/// printed (Bid, Ask and the sizes resting there) and the aggressor side.</summary>
public readonly record struct Tick(long TimeMs, int Price, int Size,
    int Bid, int Ask, int BidSize, int AskSize,
    MotiveWave.Aggressor Side);
