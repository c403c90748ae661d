using FuturesTester.Data.Storage;
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;
using static FuturesTester.Tests.Research.ResearchTape;

namespace FuturesTester.Tests.Research;

public class VpScenarioTests
{
    [Fact]
    public void Scenario_A_buys_the_break_above_yesterdays_value_area_and_exits_at_the_target()
    {
        DateOnly before = new(2024, 10, 1), day = new(2024, 10, 2);
        // Yesterday swings between 20000 and 20040; today opens at 20020 (inside its value area),
        // the 09:49 minute closes at 20060 (above it) and the price then climbs three ticks a minute.
        var series = Series(before, day, new TimeOnly(9, 0), new TimeOnly(16, 59), (n, date, t) =>
        {
            // k counts minutes since 09:00 New York.
            var k = (int)((t - Ny(date, 9, 0)) / 60_000L);
            if (n == 0)
            {
                // Yesterday moves in a triangle with an 80-minute period: up for 40 minutes, then
                // down. For example, k = 50 gives 20 030.
                var p = 20_000 + (k % 80 < 40 ? k % 80 : 80 - k % 80);
                return new Bar(t, p, p + 1, p - 1, p, 10);
            }
            if (t < Ny(date, 9, 49)) return Flat(t, 20_020);
            if (t == Ny(date, 9, 49)) return new Bar(t, 20_020, 20_060, 20_020, 20_060, 10);
            // From 09:50 the price climbs 3 ticks a minute and each bar closes at its high.
            var up = 20_060 + 3 * (int)((t - Ny(date, 9, 50)) / 60_000L);
            return new Bar(t, up, up + 2, up - 1, up + 2, 10);
        });
        var tape = new MinuteTape(series);
        var variant = new VpScenarioOptions(VpScenario.A, VpStopRule.S1, VpReduce.None);

        var (result, trades) = VpScenarios.Run(Root, series, tape, Calendar, Instrument, [variant], day);

        var trade = Assert.Single(trades[variant.Key]);
        Assert.Equal(("Long", "Target"), (trade.Side, trade.ExitReason));
        // The entry comes on the minute after the 09:49 breakout close.
        Assert.Equal(Ny(day, 9, 50), trade.EntryMs);
        Assert.True(trade.R > 0);
        Assert.Equal(1, result.Rows.Single().Trades);
    }
}
