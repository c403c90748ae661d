/*
 * Walks every available day of a continuous series in order and shifts each bar's prices by the
 * gap between an anchor day's accumulated adjustment and that day's own. Bars inside the time
 * window are merged into timeframe buckets. A bar merges only into the most recently added candle,
 * so bars are expected in ascending time.
 */
using FuturesTester.Data;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Web;

/// <summary>
/// Test-reel candle serisi: [<paramref name="fromMs"/>, <paramref name="toMs"/>) araligindaki barlar,
/// <paramref name="tradeMs"/> anina kadar acilmis son dolu gune gore fiyati esitlenmis (roll-yekpare) olarak.
/// </summary>
public static class TestChart
{
    public static IReadOnlyList<ChartCandle> Candles(
        ContinuousSeries series, long fromMs, long toMs, int timeframeMinutes, long tradeMs)
    {
        var barMs = timeframeMinutes * SessionCalendar.MinuteMs;
        // trade anina kadar acilmis son dolu gunun adjustment'i referans alinir
        var anchorOffset = series.Days
            .Where(d => d.Available && d.Bars.Count > 0 && d.Bars[0].OpenTimeMs <= tradeMs)
            .LastOrDefault()?.AccumulatedAdjustmentTicks ?? 0L;

        var data = new List<ChartCandle>();
        foreach (var day in series.Days.Where(d => d.Available))
        {
            // Example: with anchor 40 and day 10, 30 ticks are added to every price. The checked
            // cast throws if the gap exceeds the int range.
            var relOffset = checked((int)(anchorOffset - day.AccumulatedAdjustmentTicks));
            foreach (var bar in day.Bars)
            {
                if (bar.OpenTimeMs < fromMs || bar.OpenTimeMs >= toMs)
                {
                    continue;
                }

                // Floors the open time to its bucket start. With barMs 900000, an open at 1000000
                // gives 900000.
                var bucket = bar.OpenTimeMs - bar.OpenTimeMs % barMs;
                if (data.Count > 0 && data[^1].TimeMs == bucket)
                {
                    var last = data[^1];
                    // The open stays from the bucket's first bar, the extremes widen, and the
                    // close follows the latest bar.
                    last.High = Math.Max(last.High, bar.High + relOffset);
                    last.Low = Math.Min(last.Low, bar.Low + relOffset);
                    last.Close = bar.Close + relOffset;
                    data[^1] = last;
                    continue;
                }

                data.Add(new ChartCandle(
                    bucket, bar.Open + relOffset, bar.High + relOffset, bar.Low + relOffset, bar.Close + relOffset));
            }
        }

        // If no bar falls inside the window, the list is empty.
        return data;
    }
}
