/*
 * Replays synthetic MNQ minutes through RiskControlledReplay with a small-limit account and checks
 * what the risk rules do: a daily-loss lock in research and strict modes, a max-loss halt, and
 * data gaps. Day builds one session of minute bars from a price function, with chosen minutes left
 * out. Run joins such a Monday to a flat Tuesday in a single H24 contract series. It then replays
 * BuyEachMorning through LucidFlex50kRisk. Each test reads the RunResult for the halt reason, lock
 * and halt times, fill reasons and realized dollars.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Tests.Engine;

public class RiskControlledReplayTests
{
    private const long Minute = 60_000L;
    private static readonly SessionCalendar Calendar = SessionCalendar.ForRoot("MNQ");
    private static readonly DateOnly Monday = new(2024, 3, 4), Tuesday = new(2024, 3, 5);

    /// <summary>Daily limit $100 (200 MNQ ticks), max loss $300 (600 ticks), no cutoff before the last minute.</summary>
    private static readonly AccountProfile Account = new("test", 50_000m, DailyLossLimit: 100m, MaxLossAmount: 300m,
        TrailingMll: false, MllLockBalance: null, ProfitTarget: null, ConsistencyShare: null, MaxContracts: null, CutoffTime: null);

    /// <summary>Buys one contract at market after the first bar of each day.</summary>
    private sealed class BuyEachMorning : IBarStrategy
    {
        /// <summary>
        /// Trading date of the last entry, so the strategy enters at most once per day.
        /// </summary>
        private DateOnly? _day;

        public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
        {
            var day = TradingCalendar.TradingDate(bars.Current.OpenTimeMs);
            // No entry while a position or pending entry exists. After the Monday exit, the date
            // check keeps it out until Tuesday.
            if (_day == day || execution.Position != null || execution.HasPendingEntry) return;
            _day = day;
            // The stop sits 5 000 ticks under the close, far beyond any move these tests make, so
            // the risk rules decide the exits.
            execution.SubmitEntry(new EntryRequest(TradeSide.Long, EntryKind.Market, 1, null, bars.Current.Close - 5_000, []));
        }
    }

    /// <summary>Every minute of the session but the skipped ones: each bar opens at the previous
    /// minute's price and closes at price(minute index).</summary>
    private static IEnumerable<Bar> Day(DateOnly date, Func<int, int> price, params int[] skipped)
    {
        var session = Calendar.Get(date)!;
        // The minute index i runs from the session open to the last minute before the close.
        for (var i = 0; session.OpenMs + i * Minute < session.CloseMs; i++)
        {
            // The first bar opens at price(0) because of Math.Max. With Dip, minute 10 opens at 20
            // 000, closes at 19 700, and has its low at 19 700.
            int open = price(Math.Max(i - 1, 0)), close = price(i);
            // A skipped minute still advances i. The bar after a gap therefore opens at the price
            // of the missing minute, not at the last emitted close.
            if (!skipped.Contains(i))
                yield return new Bar(session.OpenMs + i * Minute, open, Math.Max(open, close), Math.Min(open, close), close, 1);
        }
    }

    /// <summary>Replays the given Monday and a flat Tuesday.</summary>
    private static RunResult Run(DailyLossMode mode, IEnumerable<Bar> monday)
    {
        var bars = monday.Concat(Day(Tuesday, _ => 20_000)).ToArray();
        // One March 2024 contract carries both days, so no roll happens during the replay.
        var series = new ContinuousSeries("MNQ", Monday, Tuesday,
            new Dictionary<ContractSymbol, Bar[]> { [new ContractSymbol("MNQ", 'H', 2024)] = bars }, Calendar);
        return RiskControlledReplay.Run(series, new BuyEachMorning(), Instrument.Mnq, new LucidFlex50kRisk(Account),
            new ExecutionEngine(Instrument.Mnq, 0m, 0, 0), dailyLossMode: mode);
    }

    /// <summary>Monday dips 300 ticks ($150) between minutes 10 and 20, then comes back.</summary>
    private static int Dip(int i) => i is >= 10 and < 20 ? 19_700 : 20_000;

    [Fact]
    public void Daily_loss_locks_the_day_and_strict_mode_closes_at_the_floor()
    {
        // The entry fills at 20 000. Minute 10 closes 300 ticks lower, which passes the 200-tick
        // daily limit, so Monday locks at minute 10. In research mode the exit comes back at 20
        // 000, and nothing is realized over both days.
        var research = Run(DailyLossMode.Research, Day(Monday, Dip));
        Assert.Equal(RunHalt.None, research.Halt);
        var dayLock = Assert.Single(research.DailyLocks);
        Assert.Equal((Monday, Calendar.Get(Monday)!.OpenMs + 10 * Minute), (dayLock.Date, dayLock.AtBarMs));
        Assert.Equal(0m, research.RealizedDollars);
        Assert.Equal([FillReason.Entry, FillReason.MarketExit, FillReason.Entry, FillReason.MarketExit], research.Fills.Select(f => f.Reason));

        // Strict mode closes at the floor, 200 ticks under the entry, rather than at the bar's 19
        // 700 low. That gives exactly −$100.
        var strict = Run(DailyLossMode.Strict, Day(Monday, Dip));
        Assert.Equal(RunHalt.None, strict.Halt);
        Assert.Single(strict.DailyLocks);
        Assert.Equal([FillReason.Entry, FillReason.DailyLossFloor, FillReason.Entry, FillReason.MarketExit], strict.Fills.Select(f => f.Reason));
        Assert.Equal(-100m, strict.RealizedDollars);
    }

    [Fact]
    public void Max_loss_breach_halts_the_run_with_the_position_open()
    {
        // A drop of 700 ticks ($350) at minute 10 passes the 600-tick max loss. The run halts
        // there and the contract is still held.
        var result = Run(DailyLossMode.Research, Day(Monday, i => i >= 10 ? 19_300 : 20_000));
        Assert.Equal(RunHalt.MaxLossLimit, result.Halt);
        Assert.Equal((Monday, Calendar.Get(Monday)!.OpenMs + 10 * Minute), (result.AtDate, result.AtBarMs));
        Assert.Equal(1, result.OpenPosition.Quantity);
        // The markdown report marks a halted run as incomplete.
        Assert.Contains("Прогон неполный", ReplayReport.ToMarkdown(result));
    }

    [Fact]
    public void Missing_minutes_are_counted_and_a_longer_gap_in_a_trade_halts_the_run()
    {
        // Minutes 50–51 form a two-minute gap and 100–103 a four-minute gap, both inside Monday's
        // trade. Only the longer gap halts the run, stamped at its first missing minute. The two
        // missing minutes at 50–51 show up in the counters.
        var result = Run(DailyLossMode.Research, Day(Monday, _ => 20_000, 50, 51, 100, 101, 102, 103));
        Assert.Equal(RunHalt.DataGap, result.Halt);
        Assert.Equal(Calendar.Get(Monday)!.OpenMs + 100 * Minute, result.AtBarMs);
        Assert.Equal((2, 2), (result.MissingTradeMinutes, result.AmbiguousMissingTradeMinutes));
    }
}
