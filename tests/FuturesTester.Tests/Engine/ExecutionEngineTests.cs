/*
 * Exercises ExecutionEngine one minute bar at a time: an order submitted after one ProcessBar call
 * fills on the next, and each call returns that bar's fills. Prices are integer ticks. The MNQ
 * cases use $0.50 a tick; the coin cases use a BTCUSDT instrument with 0.1-USDT ticks plus
 * isolated margin, funding and percent fees. Cases cover market and limit entries, stops, split
 * targets, the daily loss floor, margin refusal and liquidation.
 */
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;

namespace FuturesTester.Tests.Engine;

public class ExecutionEngineTests
{
    /// <summary>
    /// Base open time; B(minute, …) steps it one minute at a time.
    /// </summary>
    private const long T0 = 1_700_000_040_000L;

    /// <summary>
    /// All test bars carry volume 10.
    /// </summary>
    private static Bar B(int minute, int open, int high, int low, int close) =>
        new(T0 + minute * 60_000L, open, high, low, close, 10);

    private static EntryRequest Long(EntryKind kind, int quantity, int? price, int stop, params ProfitTarget[] targets) =>
        new(TradeSide.Long, kind, quantity, price, stop, targets);

    [Fact]
    public void MarketOrdersFillAtTheNextOpenWithSlippage()
    {
        var engine = new ExecutionEngine(Instrument.Mnq, 0.50m, 1, 1);
        // The first bar gives the engine a current bar, so the entry is stamped at T0 and planned
        // at that bar's close, 101.
        engine.ProcessBar(B(0, 100, 102, 99, 101));
        Assert.True(engine.SubmitEntry(Long(EntryKind.Market, 2, null, 90)));

        // Fills at the next open, 105, plus one tick of slippage, 106. Commission is 2 contracts ×
        // $0.50 = $1.00.
        var entry = Assert.Single(engine.ProcessBar(B(1, 105, 106, 104, 105)));
        Assert.Equal((FillReason.Entry, 106, 2, 1.00m, T0 + 60_000L), (entry.Reason, entry.PriceTicks, entry.Quantity, entry.CommissionDollars, entry.BarOpenMs));
        Assert.Equal((T0, 101), (entry.EntrySubmittedAtMs!.Value, entry.Plan!.PlannedEntryPriceTicks));

        // The market exit fills at the next open, 110, less a tick, 109.
        engine.ExitMarket();
        var exit = Assert.Single(engine.ProcessBar(B(2, 110, 111, 109, 110)));
        // (109 − 106) ticks × 2 × $0.50 gross, $0.50 a side on each of the two fills.
        Assert.Equal((FillReason.MarketExit, 109, 3.00m), (exit.Reason, exit.PriceTicks, exit.GrossDollars));
        Assert.Null(engine.Position);
        // $3.00 gross less $1.00 on entry and $1.00 on exit leaves $1.00 realized.
        Assert.Equal(1.00m, engine.RealizedDollars);
    }

    [Theory]
    [InlineData(93, 94, 90, 92)]    // opened through the stop: the open less a tick
    [InlineData(100, 112, 94, 94)]  // stop and target in one minute: the stop first, at its level less a tick
    public void ProtectiveStopFillsAtItsLevelOrAtAGappedOpen(int open, int high, int low, int expected)
    {
        var engine = new ExecutionEngine(Instrument.Mnq, 0.50m, 1, 0);
        engine.ProcessBar(B(0, 100, 100, 100, 100));
        engine.SubmitEntry(Long(EntryKind.Market, 1, null, 95, new ProfitTarget(110, 1)));
        engine.ProcessBar(B(1, 100, 101, 99, 100));

        var fills = engine.ProcessBar(B(2, open, high, low, low));

        Assert.Null(engine.Position);
        Assert.Equal((FillReason.Stop, expected), (fills[0].Reason, fills[0].PriceTicks));
        // Paths are keyed by the entry bar's open time. The entry minute reads as not yet open at
        // its start; the next minute does and is marked stopped.
        var path = engine.PositionPaths[T0 + 60_000L];
        Assert.Equal(new[] { false, true }, path.Select(m => m.ExistedAtOpen));
        Assert.True(path[^1].Stopped);
    }

    [Fact]
    public void TargetLegsCloseThePositionInParts()
    {
        var engine = new ExecutionEngine(Instrument.Mnq, 0.50m, 1, 0);
        engine.ProcessBar(B(0, 100, 100, 100, 100));
        engine.SubmitEntry(Long(EntryKind.Market, 3, null, 90, new ProfitTarget(110, 1), new ProfitTarget(120, 2)));
        engine.ProcessBar(B(1, 100, 105, 99, 104));

        // High 112 goes through 110, so only the first leg of one contract fills.
        var first = Assert.Single(engine.ProcessBar(B(2, 104, 112, 101, 111)));
        Assert.Equal((FillReason.Target, 110, 1), (first.Reason, first.PriceTicks, first.Quantity));
        Assert.Equal(2, engine.Position!.RemainingQuantity);
        // A limit leg needs price through it: a touch of 120 leaves it working.
        Assert.Empty(engine.ProcessBar(B(3, 111, 120, 110, 115)));
        var second = Assert.Single(engine.ProcessBar(B(4, 115, 121, 114, 120)));
        // The $20 gross implies entry at 100, the bar-1 open: (120 − 100) × 2 × $0.50.
        Assert.Equal((120, 2, 20.00m), (second.PriceTicks, second.Quantity, second.GrossDollars));
        Assert.Null(engine.Position);
    }

    [Fact]
    public void RestingLimitPaysMakerAndMarketableLimitPaysTaker()
    {
        // Maker 0.02 %, taker 0.05 % of notional.
        var fees = new PercentFees(0.0002m, 0.0005m);
        var resting = new ExecutionEngine(Instrument.Mnq, 0m, 0, 0) { Fees = fees };
        resting.ProcessBar(B(0, 100, 100, 100, 100));
        resting.SubmitEntry(Long(EntryKind.Limit, 1, 98, 90));
        Assert.Empty(resting.ProcessBar(B(1, 100, 101, 98, 99)));   // touched, not traded through
        // Low 97 goes through 98, so the resting limit fills at its own price and pays maker: 98
        // ticks × $0.50 × 0.0002.
        var made = Assert.Single(resting.ProcessBar(B(2, 99, 99, 97, 98)));
        Assert.Equal((98, 98 * 0.5m * 0.0002m), (made.PriceTicks, made.CommissionDollars));
        Assert.True(resting.EntryRests[made.BarOpenMs]);

        var marketable = new ExecutionEngine(Instrument.Mnq, 0m, 0, 0) { Fees = fees };
        marketable.ProcessBar(B(0, 100, 100, 100, 100));
        // A buy limit at 102 above the next open, 100, is marketable: it fills at the open and
        // pays taker.
        marketable.SubmitEntry(Long(EntryKind.Limit, 1, 102, 90));
        var taken = Assert.Single(marketable.ProcessBar(B(1, 100, 103, 99, 101)));
        Assert.Equal((100, 100 * 0.5m * 0.0005m), (taken.PriceTicks, taken.CommissionDollars));
        Assert.False(marketable.EntryRests[taken.BarOpenMs]);
    }

    [Fact]
    public void EntryBeyondTheMarginIsRefused()
    {
        var coin = Instrument.Coin("BTCUSDT", 1, 3);
        // 10× leverage and 1,000 USDT in the account; the comment below reads quantity 1,000 as
        // one BTC.
        var margin = new IsolatedMargin(10, [new MarginTier(0m, 1_000_000m, 0.004m, 0m, 125)], 0.0125m, 1_000m, _ => null);
        var engine = new ExecutionEngine(coin, 0m, 0, 0) { Margin = margin };
        engine.ProcessBar(B(0, 650_000, 650_000, 650_000, 650_000));

        // One BTC at 65,000 USDT needs 6,500 USDT at 10× against 1,000 in the account.
        Assert.False(engine.SubmitEntry(Long(EntryKind.Market, 1_000, null, 600_000)));

        var refused = Assert.Single(engine.RefusedEntries);
        Assert.StartsWith("не хватает маржи: нужно 6500 USDT", refused.Why);
        Assert.Equal((T0, 6_500m, 1_000m), (refused.AtMs, refused.Need!.Value, refused.Free!.Value));
        Assert.False(engine.HasPendingEntry);
        // Nothing is left pending after the refusal, so the next bar fills nothing and no entry
        // counts as placed.
        Assert.Empty(engine.ProcessBar(B(1, 650_000, 650_000, 650_000, 650_000)));
        Assert.Equal(0, engine.EntriesPlaced);
    }

    [Fact]
    public void DailyLossFloorClosesThePositionAtItsPriceLikeAStop()
    {
        var engine = new ExecutionEngine(Instrument.Mnq, 0.50m, 1, 1);
        engine.SetDailyLossFloor(-20m);
        engine.ProcessBar(B(0, 100, 100, 100, 100));
        engine.SubmitEntry(Long(EntryKind.Market, 2, null, 70));
        // Entry at 100 + 1 = 101; the $1 entry commission makes realized −$1.
        engine.ProcessBar(B(1, 100, 102, 99, 101));   // in at 101, realized −$1

        var fills = engine.ProcessBar(B(2, 95, 96, 80, 85));

        // $19 above the floor at $1 a tick puts the exit 19 ticks under the entry, less a tick.
        var exit = Assert.Single(fills);
        // The floor sits 101 − 19 = 82, less a tick 81; 20 ticks × $1 lost plus the $1 exit
        // commission takes realized from −1 to −22.
        Assert.Equal((FillReason.DailyLossFloor, 81), (exit.Reason, exit.PriceTicks));
        Assert.Equal(-22m, engine.RealizedDollars);
    }

    [Fact]
    public void CoinPositionPaysFundingAndIsLiquidated()
    {
        var coin = Instrument.Coin("BTCUSDT", 1, 3);
        // With 100,000 USDT free the 6,500 margin fits and the entry goes through.
        var margin = new IsolatedMargin(10, [new MarginTier(0m, 1_000_000m, 0.004m, 0m, 125)], 0.0125m, 100_000m, _ => null);
        var engine = new ExecutionEngine(coin, 0m, 0, 0)
        {
            Margin = margin,
            Fundings = [new FundingPoint(T0 + 2 * 60_000L, 8, 0.0001m, 65_000m)],
        };
        engine.ProcessBar(B(0, 650_000, 650_000, 650_000, 650_000));
        engine.SubmitEntry(Long(EntryKind.Market, 1_000, null, 500_000));
        engine.ProcessBar(B(1, 650_000, 650_100, 649_900, 650_000));

        // Bar 2's low, 640,000 (64,000 USDT), stays above the liquidation price, so this bar only
        // pays the funding stamped at its time.
        Assert.Empty(engine.ProcessBar(B(2, 650_000, 650_000, 640_000, 645_000)));
        // A long pays 0.01 % of 65,000 USDT.
        Assert.Equal(-6.5m, engine.FundingByEntry[T0 + 60_000L]);
        Assert.Equal(1, engine.FundingsPaid);

        // (6,500 − 65,000) / (0.004 − 1) = 58,734.94 USDT: the first tick at or under it.
        var liquidation = Assert.Single(engine.ProcessBar(B(3, 600_000, 600_000, 580_000, 585_000)));
        // Low 580,000 goes through 587,349.4, so the fill is the first whole tick at or under it.
        // The fee is that price × 0.1 USDT × 0.0125.
        Assert.Equal((FillReason.Liquidation, 587_349), (liquidation.Reason, liquidation.PriceTicks));
        Assert.Equal(587_349 * 0.1m * 0.0125m, liquidation.CommissionDollars);
        Assert.Null(engine.Position);
        // The position was held over bars 1, 2 and 3, giving three margin minutes.
        Assert.Equal((3, 3), (engine.MarginMinutes, engine.MarginMinutesWithoutMark));
    }
}
