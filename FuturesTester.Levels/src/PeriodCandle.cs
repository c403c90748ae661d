/*
 * An integer-tick daily OHLC candle that can be shifted by an adjustment or extended with a later
 * bar.
 */
using FuturesTester.Data.Storage;

namespace FuturesTester.Levels;

internal readonly record struct PeriodCandle(DateOnly Date, int Open, int High, int Low, int Close)
{
    /// <summary>
    /// Checked addition throws OverflowException instead of wrapping.
    /// </summary>
    public PeriodCandle Shift(int ticks) => new(Date, checked(Open + ticks), checked(High + ticks), checked(Low + ticks), checked(Close + ticks));
    public PeriodCandle Extend(Bar bar) => this with { High = Math.Max(High, bar.High), Low = Math.Min(Low, bar.Low), Close = bar.Close };
}
