using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;
using static FuturesTester.Tests.Research.ResearchTape;

namespace FuturesTester.Tests.Research;

public class LogicStudiesTests
{
    // Eleven trading days: training ends on 25.11, 29.11 closes early at 13:15.
    static readonly DateOnly First = new(2024, 11, 18), Last = new(2024, 12, 3);

    /// <summary>A flat tape (ATR 4) with hand buys: three at market and one filled limit before
    /// 25.11, a limit cancelled after 30 minutes, one left to expire, and a market buy on 29.11.</summary>
    static (MinuteTape Tape, LabSession Session) Traded()
    {
        var series = Series(First, Last, new TimeOnly(9, 0), new TimeOnly(16, 59), (_, _, t) => Flat(t, 20_000));
        var tape = new MinuteTape(series);
        var session = new LabSession(tape, Instrument, series, Calendar, tape.LastAtOrBefore(Ny(First, 9, 30)),
            new BigTradeDays(new NoTicks()), null, null);
        void Buy(DateOnly date, int hour, int minute, string kind, double? price, double stop)
        {
            session.GoTo(Ny(date, hour, minute), false);
            session.Trade((a, c) => a.SubmitEntry(c, new LabOrderRequest("buy", kind, 1, price, stop, 5_005)), LabTimeframe.M1);
        }
        Buy(new(2024, 11, 18), 10, 0, "market", null, 4_995);
        Buy(new(2024, 11, 19), 10, 0, "market", null, 4_995);
        Buy(new(2024, 11, 20), 10, 30, "market", null, 4_995);
        Buy(new(2024, 11, 21), 10, 0, "limit", 4_999.75, 4_995);
        Buy(new(2024, 11, 22), 10, 0, "limit", 4_997.5, 4_992.5);
        session.GoTo(Ny(new(2024, 11, 22), 10, 30), false);
        session.Trade((a, c) => a.Cancel(c), LabTimeframe.M1);
        Buy(new(2024, 11, 25), 10, 0, "limit", 4_997.5, 4_992.5);
        Buy(new(2024, 11, 29), 10, 0, "market", null, 4_995);
        session.GoTo(Ny(Last, 15, 0), false);
        return (tape, session);
    }

    [Fact]
    public void Order_logic_measures_how_often_his_other_places_put_an_order_price_within_half_an_atr()
    {
        var series = Series(First, Last, new TimeOnly(9, 0), new TimeOnly(16, 59), (_, _, t) => Flat(t, 20_000));
        var tape = new MinuteTape(series);
        var session = new LabSession(tape, Instrument, series, Calendar, tape.LastAtOrBefore(Ny(First, 9, 30)),
            new BigTradeDays(new NoTicks()), null, null);
        // Each training day: a buy limit at 19999 that fills and takes its one-tick target at once,
        // and a buy limit at 19990 cancelled after 30 minutes.
        foreach (var date in tape.Days.Select(d => d.Date).Where(d => d <= new DateOnly(2024, 11, 25)))
        {
            session.GoTo(Ny(date, 10, 0), false);
            session.Trade((a, c) => a.SubmitEntry(c, new LabOrderRequest("buy", "limit", 1, 4_999.75, 4_995, 5_000.25)), LabTimeframe.M1);
            session.GoTo(Ny(date, 11, 0), false);
            session.Trade((a, c) => a.SubmitEntry(c, new LabOrderRequest("buy", "limit", 1, 4_997.5, 4_992.5, 5_000)), LabTimeframe.M1);
            session.GoTo(Ny(date, 11, 30), false);
            session.Trade((a, c) => a.Cancel(c), LabTimeframe.M1);
        }
        session.GoTo(Ny(Last, 15, 0), false);

        var result = OrderLogicService.Analyze(Root, [session], series, tape, Calendar, Instrument, new BigTradeDays(new NoTicks()));

        var limits = Assert.Single(result.Groups);
        Assert.Equal((12, 6, 6, 30), (limits.Orders, limits.Filled, limits.Cancelled, limits.Lifetime));
        // Every place closes at 20000 with ATR 4: a 19999 order is 0.25 ATR from each of the other
        // eleven, a 19990 order 2.5 ATR from all of them.
        Assert.Equal(0.5, limits.PlaceboPrice);
    }

    [Fact]
    public void Trader_and_order_logic_learn_the_hand_trades_before_the_cut_and_say_the_groups_are_too_small()
    {
        var (tape, session) = Traded();
        var series = Series(First, Last, new TimeOnly(9, 0), new TimeOnly(16, 59), (_, _, t) => Flat(t, 20_000));
        var big = new BigTradeDays(new NoTicks());

        var logic = TraderLogicService.Analyze(Root, [session], series, tape, Calendar, Instrument, big);

        // Five closed trades, four before the cut; the 29.11 trade is on a shortened day.
        Assert.Equal((5, 4, 1, 1), (logic.Trades, logic.Learning, logic.Later, logic.Impulsive));
        Assert.Equal(["buy", "buy-limit", "buy-market"], logic.Groups.Select(g => g.Key).Order());
        var market = logic.Groups.Single(g => g.Key == "buy-market");
        Assert.Equal(3, market.Learning);
        Assert.Equal(5.25, market.StopAtr); // fills at 20001 (a tick of slippage), stop 19980, ATR 4
        Assert.All(logic.Groups, g => Assert.Contains("нужно 8", g.Note));

        var orders = OrderLogicService.Analyze(Root, [session], series, tape, Calendar, Instrument, big);

        Assert.Equal((3, 3), (orders.Orders, orders.Learning));
        var limits = Assert.Single(orders.Groups);
        Assert.Equal(("buy-limit", 1, 1, 1, 30), (limits.Key, limits.Filled, limits.Cancelled, limits.Expired, limits.Lifetime));
        Assert.Contains("нужно 8", limits.Note);
    }
}
