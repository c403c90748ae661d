namespace FuturesTester.Statistics.Research;

/// <summary>
/// One macro release and the minute prices around it. Prices are in ticks, times in UTC ms.
/// </summary>
/// <param name="Surprise">Actual minus forecast.</param>
/// <param name="Z">The standardised surprise; null while the group has too few earlier releases.</param>
/// <param name="AtrTicks">ATR of the 5-minute bars before the release.</param>
/// <param name="Before">Close of the last bar before the release.</param>
/// <param name="Prices">Close of the bar ending that many minutes after the release, by mark.</param>
/// <param name="AfterClose">The 16:00 New York close; null when it came less than an hour after the release.</param>
public sealed record SurpriseEvent(
    DateOnly Date, long PublishedMs, string Group, string Title,
    double Actual, double Forecast, double Surprise, double? Z, double AtrTicks,
    int Before, IReadOnlyDictionary<int, int> Prices, int? AfterClose)
{
    /// <summary>The price at a mark; <see cref="NewsSurpriseStudy.CloseMark"/> is the session close.</summary>
    public int? Price(int mark) =>
        Prices.TryGetValue(mark, out var price) ? price
        : mark == NewsSurpriseStudy.CloseMark ? AfterClose
        : null;

    /// <summary>The first five minutes' move from the price before the release.</summary>
    public int? Reaction => Price(5) - Before;

    /// <summary>The release came in line with the forecast.</summary>
    public bool InLine => Surprise == 0;
}

/// <summary>One hypothesis trade on an event: direction −1, 0 or +1, entry and exit as minute marks.</summary>
public sealed record SurpriseTrade(string Hypothesis, int Direction, int Entry, int Exit);
