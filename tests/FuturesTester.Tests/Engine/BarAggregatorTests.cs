/*
 * Checks that BarAggregator.Build groups minute bars into 60-minute buckets counted from the
 * session open, combines their open, high, low, close and volume, and leaves out a bar stamped at
 * the session close. It uses the shortened MNQ session of 29 November 2024, so the last bucket
 * starts at 13:00 and holds only the final minute.
 */
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Bars;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Tests.Engine;

public class BarAggregatorTests
{
    [Fact]
    public void Buckets_start_at_the_session_open_and_stop_at_the_close()
    {
        var session = SessionCalendar.ForRoot("MNQ").Get(new DateOnly(2024, 11, 29))!; // closes 13:15 NY
        const long minute = 60_000L;
        // Nineteen hours before 13:00 puts the open at 18:00 New York the evening before.
        long open = session.OpenMs, lastBucket = open + 19 * 60 * minute;               // 13:00 NY
        Bar[] bars =
        [
            new(open, 10, 12, 9, 11, 1),
            new(open + 59 * minute, 11, 15, 10, 14, 2),
            new(open + 60 * minute, 14, 14, 13, 13, 4),
            new(session.CloseMs - minute, 20, 21, 19, 20, 8),
            new(session.CloseMs, 30, 31, 29, 30, 16),
        ];

        var hours = BarAggregator.Build(bars, session, 60, session.CloseMs);

        // The first bucket merges the open minute and minute 59: open 10, high 15, low 9, close
        // 14, volume 1 + 2 = 3. The bar at CloseMs appears in no bucket.
        Assert.Equal(
        [
            new Bar(open, 10, 15, 9, 14, 3),
            new Bar(open + 60 * minute, 14, 14, 13, 13, 4),
            new Bar(lastBucket, 20, 21, 19, 20, 8),
        ], hours);
    }
}
