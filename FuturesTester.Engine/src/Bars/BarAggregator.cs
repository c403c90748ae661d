using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Bars;

/// <summary>
/// Minute bars of one session gathered into N-minute bars.
/// </summary>
public static class BarAggregator
{
    /// <summary>
    /// Buckets start at the session open and run N minutes, the last one cut at
    /// <paramref name="closeMs"/>; minutes at or after it are left out. Each bar opens at its
    /// bucket's start with the first minute's open, the highest high, the lowest low, the last
    /// close and the summed volume. Empty buckets give no bar.
    /// </summary>
    public static IReadOnlyList<Bar> Build(IReadOnlyList<Bar> bars, TradingSession session, int minutes, long closeMs)
    {
        var span = checked(minutes * SessionCalendar.MinuteMs);
        var result = new List<Bar>();
        Bar? pending = null;
        foreach (var bar in bars)
        {
            if (bar.OpenTimeMs >= closeMs) break;
            var start = session.OpenMs + (bar.OpenTimeMs - session.OpenMs) / span * span;
            if (pending is { } open && open.OpenTimeMs == start)
            {
                pending = open with { High = Math.Max(open.High, bar.High), Low = Math.Min(open.Low, bar.Low), Close = bar.Close, Volume = open.Volume + bar.Volume };
                continue;
            }
            if (pending is { } done) result.Add(done);
            pending = bar with { OpenTimeMs = start };
        }
        if (pending is { } last) result.Add(last);
        return result;
    }
}
