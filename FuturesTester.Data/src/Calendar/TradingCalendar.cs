namespace FuturesTester.Data.Calendar;

/// <summary>The calendar of the New York session: a trading day runs from 18:00 of the evening before to 17:00, the hour between is the daily break.</summary>
public static class TradingCalendar
{
    /// <summary>The New York time zone.</summary>
    public static readonly TimeZoneInfo NewYork = FindNewYork();

    /// <summary>A day session is 1380 minutes (18:00 — 17:00 next day).</summary>
    public const int FullSessionMinutes = 1380;

    /// <summary>The trading day begins at 18:00 New York time of the evening before.</summary>
    public const int SessionOpenHour = 18;

    /// <summary>The trading day ends at 17:00 New York time; 17:00 — 18:00 is the daily break.</summary>
    public const int SessionCloseHour = 17;

    /// <summary>Finds the New York time zone: first by its IANA id, then by its Windows id. If neither is found,
    /// throws TimeZoneNotFoundException saying that the system's time zones are missing.
    /// <paramref name="find" /> replaces the lookup (by default TimeZoneInfo.FindSystemTimeZoneById).</summary>
    public static TimeZoneInfo FindNewYork(Func<string, TimeZoneInfo>? find = null)
    {
        // The lookup can be replaced so that the fallback path can be exercised without changing
        // the system's zones.
        find ??= TimeZoneInfo.FindSystemTimeZoneById;
        try
        {
            // IANA ids resolve on Linux and macOS, and Windows ids resolve on Windows.
            return find("America/New_York");
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            try
            {
                return find("Eastern Standard Time");
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                // The inner exception is kept so the last lookup error stays visible.
                throw new TimeZoneNotFoundException(
                    $"New York time zone not found (neither America/New_York nor Eastern Standard Time) — the system's time zones are missing", e);
            }
        }
    }

    /// <summary>Converts UTC milliseconds to New York time.</summary>
    public static DateTime ToNewYork(long utcMs) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.UnixEpoch.AddMilliseconds(utcMs), NewYork);

    /// <summary>The trading day of a moment given in UTC milliseconds.</summary>
    public static DateOnly TradingDate(long utcMs)
    {
        // Converting to New York time makes the 18:00 boundary follow daylight saving
        // automatically.
        var ny = ToNewYork(utcMs);
        var d = DateOnly.FromDateTime(ny);
        // 19:30 New York time on a Monday belongs to Tuesday's session; 16:59 on a Monday stays on
        // Monday.
        return ny.Hour >= SessionOpenHour ? d.AddDays(1) : d;
    }

    /// <summary>Whether the moment falls into the daily break, 17:00 — 18:00 New York time.</summary>
    public static bool IsInDailyBreak(long utcMs) =>
        ToNewYork(utcMs).Hour == SessionCloseHour;

    /// <summary>The start of the session of a trading day, in UTC milliseconds.</summary>
    public static long SessionOpenUtcMs(DateOnly tradingDate) =>
        NewYorkToUtcMs(tradingDate.AddDays(-1).ToDateTime(new TimeOnly(SessionOpenHour, 0)));

    /// <summary>The end of the session of a trading day, in UTC milliseconds.</summary>
    public static long SessionCloseUtcMs(DateOnly tradingDate) =>
        NewYorkToUtcMs(tradingDate.ToDateTime(new TimeOnly(SessionCloseHour, 0)));

    /// <summary>
    /// The input's Kind is reset to Unspecified, because ConvertTimeToUtc throws for Local or Utc
    /// times when the source zone differs.
    /// </summary>
    public static long NewYorkToUtcMs(DateTime newYorkLocal) =>
        (long)(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(newYorkLocal, DateTimeKind.Unspecified),
                   NewYork) - DateTime.UnixEpoch).TotalMilliseconds;
}
