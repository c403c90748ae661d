/*
 * Checks SessionCalendar holiday rules for equity and metal roots: a full holiday has no session,
 * a holiday with a shortened session is still no business day, and an early close stays a business
 * day whose close is exclusive and depends on the root.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Tests.Engine;

public class SessionCalendarTests
{
    /// <summary>
    /// Turns a New York wall-clock time into UTC milliseconds, the unit session bounds use.
    /// </summary>
    private static long Ny(int year, int month, int day, int hour, int minute) =>
        TradingCalendar.NewYorkToUtcMs(new DateTime(year, month, day, hour, minute, 0));

    [Fact]
    public void Holiday_closes_the_day_or_shortens_it_and_is_no_business_day()
    {
        var equity = SessionCalendar.ForRoot("MNQ");
        Assert.Null(equity.Get(new DateOnly(2024, 12, 25)));
        Assert.False(equity.IsBusinessDay(new DateOnly(2024, 12, 25)));

        var independence = equity.Get(new DateOnly(2024, 7, 4))!;
        Assert.True(independence.IsEarlyClose);
        Assert.Equal(Ny(2024, 7, 4, 13, 0), independence.CloseMs);
        Assert.False(equity.IsBusinessDay(new DateOnly(2024, 7, 4)));

        Assert.Throws<InvalidDataException>(() => equity.Get(new DateOnly(2019, 11, 29)));
    }

    [Fact]
    public void Early_close_ends_the_session_but_stays_a_business_day()
    {
        var equity = SessionCalendar.ForRoot("MES");
        var day = equity.Get(new DateOnly(2024, 11, 29))!;
        Assert.True(day.IsEarlyClose);
        // The session for 29 November opens at 18:00 New York on the evening before.
        Assert.Equal(Ny(2024, 11, 28, 18, 0), day.OpenMs);
        Assert.Equal(Ny(2024, 11, 29, 13, 15), day.CloseMs);
        Assert.True(equity.IsBusinessDay(new DateOnly(2024, 11, 29)));
        // The close bound is exclusive: the 13:14 minute belongs to the session and 13:15 does
        // not.
        Assert.True(SessionCalendar.Contains(day, Ny(2024, 11, 29, 13, 14)));
        Assert.False(SessionCalendar.Contains(day, Ny(2024, 11, 29, 13, 15)));
        // MGC closes at 13:45 on the same day, so early-close times differ by root.
        Assert.Equal(Ny(2024, 11, 29, 13, 45), SessionCalendar.ForRoot("MGC").Get(new DateOnly(2024, 11, 29))!.CloseMs);

        var regular = equity.Get(new DateOnly(2024, 11, 27))!;
        Assert.False(regular.IsEarlyClose);
        Assert.Equal(Ny(2024, 11, 27, 17, 0), regular.CloseMs);
    }
}
