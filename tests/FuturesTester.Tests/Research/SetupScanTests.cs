using FuturesTester.Data.Storage;
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;
using static FuturesTester.Tests.Research.ResearchTape;

namespace FuturesTester.Tests.Research;

public class SetupScanTests
{
    static readonly DateOnly Day1 = new(2024, 10, 1), Day2 = new(2024, 10, 2);

    [Fact]
    public void Places_cover_the_window_and_own_minutes_and_price_a_buy_and_a_sell()
    {
        // Flat at 20000 (ATR 4) except: day 2 at 10:02 runs up to 20012 and stays near 20010;
        // day 2 has no 10:21 minute.
        var series = Series(Day1, Day2, new TimeOnly(9, 0), new TimeOnly(16, 59), (day, date, t) =>
            day == 1 && t == Ny(date, 10, 21) ? null
            : day == 1 && t == Ny(date, 10, 2) ? new Bar(t, 20_000, 20_012, 19_998, 20_010, 10)
            : Flat(t, day == 1 && t > Ny(date, 10, 2) ? 20_010 : 20_000));
        var tape = new MinuteTape(series);
        var noon = tape.LastAtOrBefore(Ny(Day1, 12, 0));

        var places = SetupScan.Run(tape, series, Calendar, Instrument, new BigTradeDays(new NoTicks()),
            new TimeOnly(9, 30), new TimeOnly(10, 30), new SetupExit(1, 2, [1, 2]), new HashSet<int> { noon }, 0.50m, 1);

        Assert.Equal(60 + 1 + 59, places.Count);
        Assert.Contains(places, p => p.Index == noon);
        var at10 = places.Single(p => p.TimeMs == Ny(Day2, 10, 0));
        // Buy: entry 20001, stop 4 (or 8) ticks, target 8 ticks → +8 ticks net of $1 fees.
        Assert.Equal(3 / 3.5, at10.BuyR[0], 6);
        Assert.Equal(3 / 5.5, at10.BuyR[1], 6);
        // Sell: entry 19999, stopped at 20003 (or 20007) plus a tick of slippage → −1R.
        Assert.Equal(-1, at10.SellR[0], 6);
        Assert.Equal(-1, at10.SellR[1], 6);
        Assert.False(at10.Unknown);
        // The minute before the missing one has no entry bar: its outcome is unknown.
        var beforeGap = places.Single(p => p.TimeMs == Ny(Day2, 10, 20));
        Assert.True(beforeGap.Unknown);
        Assert.True(double.IsNaN(beforeGap.BuyR[0]));
    }

    [Fact]
    public void A_window_across_midnight_counts_from_18_00()
    {
        var date = new DateOnly(2024, 10, 1);
        Assert.True(SetupScan.IsPlace(Ny(date, 23, 30), new TimeOnly(23, 0), new TimeOnly(1, 0)));
        Assert.False(SetupScan.IsPlace(Ny(date, 1, 0), new TimeOnly(23, 0), new TimeOnly(1, 0)));
        Assert.False(SetupScan.IsPlace(Ny(date, 22, 59), new TimeOnly(23, 0), new TimeOnly(1, 0)));
    }
}
