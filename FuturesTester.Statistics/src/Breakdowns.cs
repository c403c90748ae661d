using FuturesTester.Data.Calendar;

namespace FuturesTester.Statistics;

/// <summary>Performance of one group of trades: one year, one month, one weekday, one entry hour, one session, or one side.</summary>
/// <param name="Key">The group's label, already formatted for display.</param>
/// <param name="Trades">How many trades fell in the group.</param>
/// <param name="NetDollars">The group's summed P&amp;L.</param>
/// <param name="ExpectancyR">Mean <see cref="TradeRecord.RMultiple"/> over the group.</param>
/// <param name="WinRatePercent">Share of the group's trades that made money.</param>
public sealed record BreakdownRow(string Key, int Trades, decimal NetDollars, decimal ExpectancyR, decimal WinRatePercent);

/// <summary>
/// Run performance bucketed by calendar period, entry hour, session and side.
/// </summary>
public static class Breakdowns
{
    public static IReadOnlyList<BreakdownRow> ByYear(IReadOnlyList<TradeRecord> trades) =>
        Group(trades, t => t.TradingDate.Year.ToString(), k => k);

    public static IReadOnlyList<BreakdownRow> ByMonth(IReadOnlyList<TradeRecord> trades) =>
        Group(trades, t => $"{t.TradingDate:yyyy-MM}", k => k);

    /// <summary>
    /// The key is the weekday number so that the ordinal sort runs from Sunday to Saturday. The
    /// label then converts it back to the weekday name.
    /// </summary>
    public static IReadOnlyList<BreakdownRow> ByWeekday(IReadOnlyList<TradeRecord> trades) =>
        Group(trades, t => ((int)t.TradingDate.DayOfWeek).ToString(), k => ((DayOfWeek)int.Parse(k)).ToString());

    /// <summary>
    /// A two-digit hour keeps the ordinal order chronological, for example 09 before 10.
    /// </summary>
    public static IReadOnlyList<BreakdownRow> ByEntryHour(IReadOnlyList<TradeRecord> trades) =>
        Group(trades, t => NyEntry(t).Hour.ToString("00"), k => $"{k}:00");

    public static IReadOnlyList<BreakdownRow> BySession(IReadOnlyList<TradeRecord> trades) =>
        Group(trades, t => Session(NyEntry(t)), k => k);

    public static IReadOnlyList<BreakdownRow> BySide(IReadOnlyList<TradeRecord> trades) =>
        Group(trades, t => t.Side.ToString(), k => k);

    /// <summary>Session boundaries in United States Eastern time: 18:00–03:00, 03:00–09:30, 09:30 onward.</summary>
    public static string Session(DateTime ny)
    {
        var t = ny.TimeOfDay;
        // Asia wraps past midnight. The hours from 18:00 through to 03:00 form one session.
        return t >= TimeSpan.FromHours(18) || t < TimeSpan.FromHours(3) ? "Asia"
            : t < new TimeSpan(9, 30, 0) ? "Europe"
            : "US";
    }

    private static DateTime NyEntry(TradeRecord trade) =>
        TradingCalendar.ToNewYork(trade.EntryTimeMs);

    private static IReadOnlyList<BreakdownRow> Group(
        IReadOnlyList<TradeRecord> trades,
        Func<TradeRecord, string> key,
        Func<string, string> label)
    {
        // Only complete trades are grouped.
        var complete = trades.Where(t => t.IsComplete);

        // The groups are sorted by their raw key before labeling, so the display order follows the
        // key rather than the label. RMultiple.Value assumes that every complete trade has an R
        // multiple.
        return complete.GroupBy(key).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new BreakdownRow(
            label(g.Key),
            g.Count(),
            g.Sum(t => t.NetDollars),
            g.Average(t => t.RMultiple.Value),
            100m * g.Count(t => t.NetDollars > 0) / g.Count())).ToArray();
    }
}
