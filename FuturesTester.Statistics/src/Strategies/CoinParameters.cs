/*
 * Adds a stop buffer percentage, in invariant-culture text, to a sorted parameter map; without
 * one, the map is returned unchanged.
 */
using System.Globalization;

namespace FuturesTester.Statistics.Strategies;

internal static class CoinParameters
{
    public static SortedDictionary<string, string> WithCoin(this SortedDictionary<string, string> p, double? stopBufferPercent)
    {
        if (stopBufferPercent is { } percent)
        {
            p["stop_buffer_pct"] = percent.ToString(CultureInfo.InvariantCulture);
        }
        return p;
    }
}
