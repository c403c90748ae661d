/*
 * Runs RegimeService.Analyze over a seeded random walk of MNQ minutes. It checks that the study
 * runs without a note, starts after the levels are ready, and has 54 variants. Both the "with" and
 * "fade" families must trade, and the single window must make choices.
 */
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;
using static FuturesTester.Tests.Research.ResearchTape;

namespace FuturesTester.Tests.Research;

public class RegimeStudyTests
{
    [Fact]
    public void The_regime_study_trades_the_variants_from_the_day_levels_are_ready()
    {
        // 62 trading days: levels get ready after 30 daily candles, training ends on the 37th day.
        var series = Walk(new DateOnly(2024, 9, 16), new DateOnly(2024, 12, 11), seed: 7);
        var tape = new MinuteTape(series);

        var result = RegimeService.Analyze("MNQ-regime-test", series, tape, Calendar, Instrument,
            new BigTradeDays(new NoTicks()), new RegimeOptions([3], Hold: 2, Shuffles: 20));

        Assert.Null(result.Note);
        // Trading starts only once 30 daily candles have built the levels, which here falls after
        // 20 October.
        Assert.True(result.From > new DateOnly(2024, 10, 20));
        Assert.Equal(54, result.Variants.Count);
        Assert.Contains(result.Variants, v => v.Variant.Family == "with" && v.Back.Trades > 0);
        Assert.Contains(result.Variants, v => v.Variant.Family == "fade" && v.Back.Trades + v.Forward.Trades > 0);
        Assert.True(result.Windows.Single().Back.Choices > 0);
    }
}
