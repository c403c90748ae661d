using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Statistics;
using FuturesTester.Statistics.News;
using FuturesTester.Statistics.Optimization;
using static FuturesTester.Tests.Statistics.DayShape;

namespace FuturesTester.Tests.Statistics;

public sealed class StatisticsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("stats-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A small account: passes at +$70, breached at −$70, no daily limit.</summary>
    private static readonly AccountProfile Small = AccountProfile.LucidFlex50k with
    {
        DailyLossLimit = null, MaxLossAmount = 70m, TrailingMll = false, MllLockBalance = null,
        ProfitTarget = 70m, ConsistencyShare = null,
    };

    /// <summary>
    /// 2020-02-03 is a Monday.
    /// </summary>
    private static readonly DateOnly Feb3 = new(2020, 2, 3);

    /// <summary>One market long on the 09:34 New York bar, stop 80 ticks, target <c>target</c> ticks away.</summary>
    private sealed class TargetLong(int target) : IBarStrategy
    {
        /// <summary>
        /// This allows at most one entry per New York day.
        /// </summary>
        private DateOnly? _done;

        public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
        {
            var bar = bars.Current;
            var ny = FuturesTester.Data.Calendar.TradingCalendar.ToNewYork(bar.OpenTimeMs);
            var day = DateOnly.FromDateTime(ny);
            if (_done == day || ny.Hour != 9 || ny.Minute != 34) return;
            execution.SubmitEntry(new EntryRequest(TradeSide.Long, EntryKind.Market, 1, null, bar.Close - 80,
                [new ProfitTarget(bar.Close + target, 1)]));
            _done = day;
        }
    }

    private static StrategyDefinition TargetStrategy(IReadOnlyDictionary<string, string> s) =>
        new("TargetLong", "test", "test", s, _ => new TargetLong(int.Parse(s["target"])));

    [Fact]
    public void Segmented_run_starts_a_new_account_after_a_pass_a_breach_and_a_data_gap()
    {
        var days = MinuteBars.Days(Feb3, Up, Up, Down, Down, GapAt3, Up, Flat);
        var run = SegmentedRunner.Run(MinuteBars.Mnq(days), days[0].Item1, days[^1].Item1,
            StrategyCatalog.Diagnostic.Factory, new RunSettings("MNQ", Instrument.Mnq, Account: Small));

        // The first attempt passes after the two Up days, the second is breached over the Down
        // days, the gap day cuts the third short, and the last runs to the end.
        Assert.Equal([AttemptEnd.Passed, AttemptEnd.MaxLossBreached, AttemptEnd.InterruptedByData, AttemptEnd.ReachedEnd],
            run.Segments.Select(s => s.End));
        Assert.Equal([days[0].Item1, days[2].Item1, days[4].Item1, days[5].Item1], run.Segments.Select(s => s.FirstDate));
        Assert.Equal((1, 1), (run.ExamsPassed, run.AccountsBreached));
        // The breach comes before the stop, so that trade stays open; the gap day has none.
        Assert.Equal((5, 1), (run.AccountTrades.Count, run.IncompleteTrades.Count));
        Assert.Contains(days[4].Item1, run.SkippedDates);
    }

    [Fact]
    public void Strategy_test_runs_backtest_and_forward_and_records_each_part()
    {
        var days = MinuteBars.Days(Feb3, Down, Down, Up, Flat, Up, Down, Up, Up);
        var registry = new RunRegistry(Path.Combine(_dir, "runs.db"));

        var result = StrategyTestRunner.Run(MinuteBars.Mnq(days), StrategyCatalog.Diagnostic, days[0].Item1, days[^1].Item1,
            "1/2", new RunSettings("MNQ", Instrument.Mnq, Account: Small), registry, 20, "test");

        Assert.Equal([StrategyTestRunner.BacktestPart, StrategyTestRunner.ForwardPart], result.Parts.Select(p => p.Name));
        Assert.Equal([false, true], result.Parts.Select(p => p.Forward));
        // The strategy runs without the balance rules, so the breach on the second day cuts no trade
        // short; the account layer plays the account over them: breached, then passed.
        Assert.Equal([5, 3], result.Parts.Select(p => p.Report.Summary.Trades));
        Assert.All(result.Parts, p => Assert.NotNull(p.MonteCarlo));
        Assert.Equal((1, 1), (result.Parts[0].Report.Account!.Breached, result.Parts[0].Report.Account.Passed));
        // The registry holds the backtest and forward runs, with the forward part counted as
        // viewed once.
        Assert.Equal((2, 1), (registry.RunCount("DiagnosticLong"), registry.ForwardViews("DiagnosticLong")));
        var viewed = Assert.Single(registry.Viewed("DiagnosticLong", "MNQ", DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal((result.Periods!.ForwardFrom, result.Periods.ForwardTo), (viewed.From, viewed.To));
    }

    private static TradeRecord Trade(int number, DateOnly date, decimal net, decimal worst) =>
        new(0, number, date, TradeSide.Long, 1, EntryKind.Market, number * 60_000L, number * 60_000L, 100, 100, 90,
            [], number * 60_000L + 1, FillReason.Target, net, 0m, 10m, false, false, true, WorstOpenDollars: worst);

    [Fact]
    public void Account_layer_takes_cuts_and_blocks_trades_at_the_floors()
    {
        var profile = Small with { InitialBalance = 1000m, DailyLossLimit = 200m, MaxLossAmount = 250m, ProfitTarget = null };
        var d1 = new DateOnly(2024, 1, 2);
        var trades = new[]
        {
            Trade(1, d1, 50m, -10m),                 // taken: 1050
            Trade(2, d1, -20m, -300m),               // reaches the daily floor 800 first: cut, 800
            Trade(3, d1, 40m, 0m),                   // rest of the day blocked
            Trade(4, d1.AddDays(1), 30m, -100m),     // max floor 750 above the daily 600: cut, breached
            Trade(5, d1.AddDays(1), 40m, 0m),        // the attempt is over
            Trade(6, d1.AddDays(2), 20m, 0m),        // a new attempt
        };

        // Trade 2's worst point, 1050 − 300, passes the daily floor 1000 − 200 = 800, so it is cut
        // at 800 for a net of −250. Trade 4 starts the day at 800, and its worst point of 700
        // passes the max floor 750 before the daily floor 600, so its net is −50.
        var layer = AccountLayer.Play(trades, profile);

        Assert.Equal([LayerFate.Taken, LayerFate.CutAtDailyLimit, LayerFate.Blocked, LayerFate.CutAtMaxLoss,
            LayerFate.NotPlayed, LayerFate.Taken], layer.Trades.Select(t => t.Fate));
        Assert.Equal([50m, -250m, 0m, -50m, 0m, 20m], layer.Trades.Select(t => t.Net));
        Assert.Equal([AttemptEnd.MaxLossBreached, AttemptEnd.ReachedEnd], layer.Attempts.Select(a => a.End));
        // The net is 50 − 250 − 50 + 20 = −230.
        Assert.Equal(-230m, layer.Net);
        Assert.Equal((1, 1), (layer.Breached, layer.DailyLimitDays));
    }

    [Fact]
    public void Monte_carlo_with_a_fixed_seed_repeats_and_splits_paths_into_pass_and_breach()
    {
        var profile = Small with { InitialBalance = 1000m, MaxLossAmount = 300m, ProfitTarget = 250m };
        var d = new DateOnly(2024, 1, 2);
        // Three +100 days in a row pass; the −400 day breaches at once.
        var days = new[]
        {
            new LayerDay(d, [Trade(1, d, 100m, 0m)]),
            new LayerDay(d.AddDays(1), [Trade(2, d.AddDays(1), 100m, 0m)]),
            new LayerDay(d.AddDays(2), [Trade(3, d.AddDays(2), -400m, -400m)]),
        };
        var options = new MonteCarloOptions(2000, 7, 1, 50, profile);

        var first = MonteCarlo.Run(days, [-100m, 50m, -80m], options);
        var again = MonteCarlo.Run(days, [-100m, 50m, -80m], options);

        Assert.Equal(first, again);
        // Every path ends in either a pass or a breach.
        Assert.Equal(1.0, first.PassShare + first.BreachShare, 9);
        Assert.InRange(first.PassShare, 0.25, 0.35);    // (2/3)³ ≈ 0.30
        // A pass needs three +100 days, so it never comes sooner than the third day.
        Assert.Equal(3, first.DaysToPass!.P90);
        Assert.Equal(1, first.DaysToBreach!.P10);
        // The actual results −100, +50, −80 fall 130 below the starting peak, and no two losses
        // come in a row.
        Assert.Equal((130m, 1), (first.ActualMaxDrawdown, first.ActualLosingStreak));
        Assert.NotEqual(first.PassShare, MonteCarlo.Run(days, [-100m], options with { Seed = 8 }).PassShare);
    }

    [Fact]
    public void Optimizer_runs_every_combination_and_records_each_variant()
    {
        var days = MinuteBars.Days(Feb3, Up, Up, Up, Down);
        var registry = new RunRegistry(Path.Combine(_dir, "runs.db"));
        var baseSettings = new Dictionary<string, string> { ["target"] = "80" };
        var setup = new OptimizationSetup("TargetLong", MinuteBars.Mnq(days), baseSettings,
            [OptimizationGrid.Parse("target", "80|200", baseSettings)], TargetStrategy,
            _ => new RunSettings("MNQ", Instrument.Mnq, Account: Small), days[0].Item1, days[^1].Item1,
            "", registry, "test", MinTrades: 1, Parallelism: 2);

        var result = Optimizer.Run(setup);

        Assert.Equal((2, 2, 2), (result.Combinations, result.Rows.Count, result.VariantsTried));
        Assert.Equal(["80", "200"], result.Rows.Select(r => r.Varied["target"]));
        // Every day has one entry at 09:34.
        Assert.All(result.Rows, r => Assert.Equal(4, r.Trades));
        // Target 200 is never reached: the Up days run to the cutoff at +100 instead of +80.
        Assert.True(result.Rows[1].NetDollars > result.Rows[0].NetDollars);
        Assert.Equal(1, result.Rows[0].AccountPassed);
    }

    [Fact]
    public void Walk_forward_picks_on_each_train_window_and_tests_on_the_next()
    {
        var from = new DateOnly(2020, 1, 6);
        var to = new DateOnly(2020, 3, 11);
        var calendar = FuturesTester.Engine.Sessions.SessionCalendar.ForRoot("MNQ");
        // Only days with a session are kept, and all of them are Up days.
        var all = Enumerable.Range(0, to.DayNumber - from.DayNumber + 1).Select(from.AddDays)
            .Where(d => calendar.Get(d) is not null).Select(d => (d, Up)).ToArray();
        var baseSettings = new Dictionary<string, string> { ["target"] = "80" };
        var setup = new WalkForwardSetup("TargetLong", MinuteBars.Mnq(all), baseSettings,
            [OptimizationGrid.Parse("target", "80|200", baseSettings)], TargetStrategy,
            _ => new RunSettings("MNQ", Instrument.Mnq), from, to,
            new RunRegistry(Path.Combine(_dir, "runs.db")), "test", new WalkForwardOptions(1, 1, 1, 1), Parallelism: 2);

        var result = WalkForward.Run(setup);

        Assert.Equal([(from, new DateOnly(2020, 2, 5), new DateOnly(2020, 2, 6), new DateOnly(2020, 3, 5)),
                      (new DateOnly(2020, 2, 6), new DateOnly(2020, 3, 5), new DateOnly(2020, 3, 6), to)],
            result.Windows.Select(w => (w.TrainFrom, w.TrainTo, w.TestFrom, w.TestTo)));
        Assert.All(result.Windows, w => Assert.Equal("200", w.Chosen["target"]));
        // There is one trade per test day, and test days begin on 2020-02-06.
        Assert.Equal(all.Count(x => x.d >= new DateOnly(2020, 2, 6)), result.Trades);
        Assert.Equal(1.0, result.PositiveShare);
    }

    [Fact]
    public void News_calendar_reads_a_saved_tradingview_answer_and_keeps_it_in_the_cache()
    {
        var answer = Path.Combine(_dir, "tradingview.json");
        File.WriteAllText(answer, """
            {"status":"ok","result":[
              {"id":"1","title":"Non Farm Payrolls","indicator":"Non Farm Payrolls","importance":1,
               "actual":353,"forecast":180,"previous":333,"date":"2024-02-02T13:30:00.000Z","period":"Jan","unit":"K"},
              {"id":"2","title":"Core Inflation Rate MoM","date":"2024-02-13T13:30:00Z","period":""},
              {"id":3,"title":"no string id","date":"2024-02-13T13:30:00Z"},
              {"id":"4","title":"no date"},
              {"id":"5","title":"CPI","date":"2024-02-13T13:30:00Z","actual":"0.4","forecast":"0.3"}
            ]}
            """);

        var events = NewsCalendar.ParseTradingView(File.ReadAllText(answer));

        // Entry 3 has a numeric id and entry 4 has no date, so both are dropped.
        Assert.Equal(["1", "2", "5"], events.Select(e => e.Id));
        Assert.Equal(new NewsEvent("1", new DateTimeOffset(2024, 2, 2, 13, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(),
            "Non Farm Payrolls", "Non Farm Payrolls", 1, 353, 180, 333, "Jan", "K"), events[0]);
        // A missing importance becomes 0 and an empty period becomes null.
        Assert.Equal((0, null, null), (events[1].Importance, events[1].Actual, events[1].Period));
        // Numbers written as strings are still read.
        Assert.Equal((0.4, 0.3), (events[2].Actual, events[2].Forecast));

        var cache = NewsCalendar.DefaultPath(Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName);
        // Merging the new answer replaces the older entry with the same id.
        NewsCalendar.Save(cache, NewsCalendar.Merge([events[1] with { Title = "old" }], events));
        Assert.Equal(events, NewsCalendar.Load(cache));
    }
}
