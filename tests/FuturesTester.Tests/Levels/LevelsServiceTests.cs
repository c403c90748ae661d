/*
 * Tests LevelsService, fed one bar per trading day. Snapshot turns earlier days' highs and lows
 * into levels and shows the developing day's extremes without trading them. The options decide
 * readiness and whether a level whose body was broken still shows. A roll adjustment shifts the
 * stored history, and a new segment clears it. The service refuses repeated bars and bars at the
 * session close.
 */
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;

namespace FuturesTester.Tests.Levels;

public class LevelsServiceTests
{
    private static readonly SessionCalendar Calendar = SessionCalendar.ForRoot("MNQ");

    /// <summary>One minute bar at the open of the trading day 2024-03-<paramref name="day"/>.</summary>
    private static (Bar Bar, TradingSession Session) At(int day, int open, int high, int low, int close)
    {
        var session = Calendar.Get(new DateOnly(2024, 3, day))!;
        return (new Bar(session.OpenMs, open, high, low, close, 1), session);
    }

    private static void Add(LevelsService levels, int day, (int O, int H, int L, int C) p, int segment = 0, long adjustment = 0)
    {
        var (bar, session) = At(day, p.O, p.H, p.L, p.C);
        levels.AddClosedBar(bar, session, segment, adjustment);
    }

    [Fact]
    public void Snapshot_offers_past_highs_and_lows_and_counts_body_breaks()
    {
        var levels = new LevelsService(Calendar);
        Add(levels, 4, (100, 110, 95, 105));
        Add(levels, 5, (105, 108, 100, 107));
        Add(levels, 6, (107, 112, 104, 111));

        // Days 4 and 5 are complete and day 6 is developing. With 2 as the last option the
        // snapshot is ready, but with 3 nothing is tradable.
        var developing = levels.Snapshot(new LevelOptions(0, 3, 50, 2));
        Assert.Equal(2, developing.CompletedDailyCandles);
        Assert.True(developing.IsReadyForTrading);
        Assert.Equal([95, 100, 104, 108, 110, 112], developing.Levels.Select(x => x.PriceTicks).Order());
        // The developing day's own high and low are shown but not traded.
        Assert.Equal([95, 100, 108, 110], developing.Tradable.Select(x => x.PriceTicks).Order());
        Assert.Empty(levels.Snapshot(new LevelOptions(0, 3, 50, 3)).Tradable);

        Add(levels, 7, (111, 113, 109, 112)); // completes day 6, whose body crossed 110 and 108
        Assert.DoesNotContain(levels.Snapshot(new LevelOptions(0, 3, 50, 2)).Levels, x => x.PriceTicks == 110);
        // With the first option raised from 0 to 1, the level at 110, broken once, comes back
        // dashed.
        var broken = Assert.Single(levels.Snapshot(new LevelOptions(1, 3, 50, 2)).Levels, x => x.PriceTicks == 110);
        Assert.Equal((LevelBreakStatus.BrokenOnce, 1, true), (broken.BreakStatus, broken.BodyBreakthroughs, broken.IsDashed));
    }

    [Fact]
    public void Roll_adjustment_shifts_levels_and_a_new_segment_restarts_history()
    {
        var levels = new LevelsService(Calendar);
        Add(levels, 4, (100, 110, 95, 105));
        Add(levels, 5, (105, 108, 100, 107));
        // An adjustment of 4 lifts the earlier levels: 95→99, 100→104, 108→112, 110→114. Day 6's
        // own 108 and 116 are unchanged.
        Add(levels, 6, (111, 116, 108, 115), adjustment: 4);
        Assert.Equal([99, 104, 108, 112, 114, 116], levels.Snapshot(new LevelOptions()).Levels.Select(x => x.PriceTicks).Order());

        // Segment 1 discards history, leaving only day 7's own 110 and 113.
        Add(levels, 7, (111, 113, 110, 112), segment: 1);
        var restarted = levels.Snapshot(new LevelOptions());
        Assert.Equal(0, restarted.CompletedDailyCandles);
        Assert.Equal([110, 113], restarted.Levels.Select(x => x.PriceTicks).Order());
    }

    [Fact]
    public void Bars_repeated_or_outside_the_session_are_refused()
    {
        var levels = new LevelsService(Calendar);
        // A snapshot before any bar throws.
        Assert.Throws<InvalidOperationException>(() => levels.Snapshot(new LevelOptions()));
        var (bar, session) = At(4, 100, 110, 95, 105);
        levels.AddClosedBar(bar, session, 0, 0);
        Assert.Throws<InvalidDataException>(() => levels.AddClosedBar(bar, session, 0, 0));
        // A bar opening at CloseMs is outside the session because the close is exclusive.
        Assert.Throws<InvalidDataException>(() => levels.AddClosedBar(bar with { OpenTimeMs = session.CloseMs }, session, 0, 0));
    }
}
