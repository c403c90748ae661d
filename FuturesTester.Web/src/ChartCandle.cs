/*
 * Candle with a millisecond open time and integer open, high, low and close prices.
 */
using System.Buffers.Binary;

namespace FuturesTester.Web;

public record struct ChartCandle(long TimeMs, int Open, int High, int Low, int Close);
