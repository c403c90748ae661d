using FuturesTester.Data.Storage;

namespace FuturesTester.Statistics.Research;

/// <summary>
/// One measured day around 14:00 New York: a scheduled Fed decision, or a control day measured
/// from the same clock. Prices are in ticks, times in UTC ms.
/// </summary>
/// <param name="AnnouncedMs">The decision (or, on a control day, 14:00 New York).</param>
/// <param name="Before">Close of the 13:59 minute: the price before the decision.</param>
/// <param name="AtrTicks">ATR of the 14 five-minute bars before the decision.</param>
/// <param name="After">The minutes from the decision to two hours after it (14:00–16:00).</param>
public sealed record FomcDay(DateOnly Date, bool Fomc, long AnnouncedMs, int Before, double AtrTicks, IReadOnlyList<Bar> After)
{
    /// <summary>
    /// Close of the minute ending that many minutes after the decision (120 = 16:00); null when
    /// no minute after the decision opened by then.
    /// </summary>
    public int? Price(int minutesAfter)
    {
        int i = NewsSurpriseStudy.Last(After, AnnouncedMs + (minutesAfter - 1) * FomcStudy.Minute);
        return i >= 0 ? After[i].Close : null;
    }
}

/// <summary>
/// One trade of a day: its result in ticks after slippage (before the commission), and the worst
/// the open position stood on its way, in ticks (0 or below).
/// </summary>
public readonly record struct FomcTrade(int Ticks, int WorstTicks);

/// <summary>
/// Overshoot and reversal around the scheduled Fed decision. Rules written before the run:
/// the price before is the 13:59 close; ATR is over the 14 five-minute bars before 14:00; control
/// days are measured from 14:00; a limit fills at its own price once price traded one tick
/// through it; both limits in one minute take the worse outcome; there is no stop.
/// </summary>
public static class FomcStudy
{
    internal const long Minute = 60_000;

    /// <summary>How long after the decision a day is measured: to 16:00.</summary>
    private const int Window = 120;

    /// <summary>
    /// The day around the decision from the front contract's minutes of the trading day; null when
    /// it cannot be measured (no minute in the five before the decision, too few bars for the ATR,
    /// no minute after the decision).
    /// </summary>
    public static FomcDay? Day(DateOnly date, IReadOnlyList<Bar> bars, long announcedMs, bool fomc)
    {
        int before = NewsSurpriseStudy.Last(bars, announcedMs - Minute);
        if (before < 0 || bars[before].OpenTimeMs < announcedMs - 5 * Minute) return null;
        double atr = NewsSurpriseStudy.Atr5(bars, announcedMs);
        if (atr <= 0) return null;
        Bar[] after = bars.Where(b => b.OpenTimeMs >= announcedMs && b.OpenTimeMs < announcedMs + Window * Minute).ToArray();
        if (after.Length == 0) return null;
        return new FomcDay(date, fomc, announcedMs, bars[before].Close, atr, after);
    }

    /// <summary>
    /// At market against the move of the first <paramref name="afterMinutes"/>, entered at that
    /// minute's close plus <paramref name="slipIn"/>, out at the close <paramref name="exitMinutes"/>
    /// after the decision less <paramref name="slipOut"/>. Null when the first minutes did not move
    /// or a price is missing.
    /// </summary>
    public static FomcTrade? Fade(FomcDay day, int afterMinutes, int exitMinutes, int slipIn, int slipOut)
    {
        if (day.Price(afterMinutes) is not { } signal || day.Price(exitMinutes) is not { } exit) return null;
        int dir = -Math.Sign(signal - day.Before);
        if (dir == 0) return null;
        int entry = signal + dir * slipIn;
        long from = day.AnnouncedMs + afterMinutes * Minute;
        return Trade(day, dir, entry, from, exitMinutes, exit, slipOut);
    }

    /// <summary>
    /// Two limits set at 14:00, a buy <paramref name="atrMultiple"/> ATR below the price before and
    /// a sell as far above it; the first to fill is the trade and the other is cancelled. Out at the
    /// close <paramref name="exitMinutes"/> after the decision less <paramref name="slipOut"/>. Null
    /// when neither filled.
    /// </summary>
    public static FomcTrade? Limits(FomcDay day, double atrMultiple, int exitMinutes, int slipOut)
    {
        if (day.Price(exitMinutes) is not { } exit) return null;
        int offset = (int)Math.Round(atrMultiple * day.AtrTicks);
        int buy = day.Before - offset, sell = day.Before + offset;
        long end = day.AnnouncedMs + exitMinutes * Minute;
        foreach (Bar bar in day.After.Where(b => b.OpenTimeMs < end))
        {
            bool bought = bar.Low <= buy - 1, sold = bar.High >= sell + 1;
            if (!bought && !sold) continue;
            FomcTrade? asBuy = bought ? Trade(day, 1, buy, bar.OpenTimeMs, exitMinutes, exit, slipOut) : null;
            FomcTrade? asSell = sold ? Trade(day, -1, sell, bar.OpenTimeMs, exitMinutes, exit, slipOut) : null;
            // Both in one minute: which came first is unknown, so the worse one is taken.
            if (asBuy is { } b && asSell is { } s) return b.Ticks <= s.Ticks ? b : s;
            return asBuy ?? asSell;
        }
        return null;
    }

    /// <summary>
    /// After the first 15 minutes, price goes beyond the price before by at least 1 ATR the other
    /// way before 16:00. Null when the first 15 minutes did not move or have no price, or no minute
    /// follows them.
    /// </summary>
    public static bool? Reversed(FomcDay day)
    {
        if (day.Price(15) is not { } first) return null;
        int dir = Math.Sign(first - day.Before);
        Bar[] rest = day.After.Where(b => b.OpenTimeMs >= day.AnnouncedMs + 15 * Minute).ToArray();
        if (dir == 0 || rest.Length == 0) return null;
        return dir > 0
            ? rest.Any(b => b.Low <= day.Before - day.AtrTicks)
            : rest.Any(b => b.High >= day.Before + day.AtrTicks);
    }

    /// <summary>A trade from its entry minute to the exit; the worst is taken over every minute it was open.</summary>
    private static FomcTrade Trade(FomcDay day, int dir, int entry, long fromMs, int exitMinutes, int exit, int slipOut)
    {
        long end = day.AnnouncedMs + exitMinutes * Minute;
        int worst = 0;
        foreach (Bar bar in day.After.Where(b => b.OpenTimeMs >= fromMs && b.OpenTimeMs < end))
            worst = Math.Min(worst, dir > 0 ? bar.Low - entry : entry - bar.High);
        return new FomcTrade(dir * (exit - entry) - slipOut, worst);
    }
}
