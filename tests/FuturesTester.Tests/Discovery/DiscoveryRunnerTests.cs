/*
 * Runs DiscoveryRunner on synthetic MNQ minute bars from January to June 2024 that climb one tick
 * a minute each morning. The strategy takes one long a day, with its target and stop read from the
 * settings. Context assembles a run from the bars, the default settings, a strategy factory, the
 * per-account run settings, a RunRegistry and a plan that varies target over 40:120:40 and stop
 * over 40|80|120. Each test writes its state JSON and report.md into one run folder under a
 * GUID-named temp directory deleted in Dispose; the cancel test resumes from that state.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;
using FuturesTester.Statistics.Discovery;

namespace FuturesTester.Tests.Discovery;

public sealed class DiscoveryRunnerTests : IDisposable
{
    private static readonly DateOnly From = new(2024, 1, 2), To = new(2024, 6, 28);
    /// <summary>
    /// Static and lazy, so the six months of bars are built once and shared by every test in the
    /// class.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<ContractSymbol, Bar[]>> Bars = new(Climbing);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "discovery-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder exists only once a run has written to it.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void SmallPlanRunsToItsVerdictWithStateAndReport()
    {
        var stages = new List<string>();
        // Inline reports progress synchronously, so the stage names are recorded in order before
        // Run returns.
        var state = DiscoveryRunner.Run(Context(), CancellationToken.None, new Inline(p => stages.Add(p.Stage)));

        // Every day climbs, so the widest target earns most and every check holds.
        Assert.Equal(DiscoveryVerdict.Works, state.Verdict);
        // Of the target values 40, 80 and 120, the widest wins on bars that only rise.
        Assert.Equal("120", state.Chosen["target"]);
        Assert.Equal(new[] { "d0", "d1", "верификация", "финал", "счета" }, state.Done);
        // Six combinations run, not the nine of a full 3 × 3 grid of target and stop.
        Assert.Equal(6, state.Combinations);
        Assert.Contains("верификация", stages);
        // The state file is read back from disk to prove the final verdict and finish time were
        // saved.
        var saved = DiscoveryState.FromJson(File.ReadAllText(DiscoveryRunner.StatePath(Run)));
        Assert.Equal(DiscoveryVerdict.Works, saved.Verdict);
        Assert.NotNull(saved.FinishedUtc);
        Assert.Contains("## Вердикт: Работать можно", File.ReadAllText(Path.Combine(Run, "report.md")));
    }

    [Fact]
    public void TooFewTradesEndsRejectedNoTrades()
    {
        // 10,000 trades far exceeds one trade a day over the six months, so the run stops after d0
        // and the summary names the threshold.
        var state = DiscoveryRunner.Run(Context(new DiscoveryCriteria(MinTradesBack: 10_000)), CancellationToken.None, null);

        Assert.Equal(DiscoveryVerdict.RejectedNoTrades, state.Verdict);
        Assert.Contains("10000", state.Summary);
        Assert.Equal(new[] { "d0" }, state.Done);
        Assert.Contains("Мало сделок", File.ReadAllText(Path.Combine(Run, "report.md")));
    }

    [Fact]
    public void CancelledRunSavesAndResumesFromItsStateFile()
    {
        using var cancel = new CancellationTokenSource();
        // Cancelling on the first d1 report makes Run throw. ThrowsAny also accepts derived
        // exceptions such as TaskCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => DiscoveryRunner.Run(Context(), cancel.Token,
            new Inline(p => { if (p.Stage == "d1") cancel.Cancel(); })));
        // The state saved at cancellation has no verdict and only d0 finished.
        var cut = DiscoveryState.FromJson(File.ReadAllText(DiscoveryRunner.StatePath(Run)));
        Assert.Equal(DiscoveryVerdict.None, cut.Verdict);
        Assert.Equal(new[] { "d0" }, cut.Done);

        var stages = new List<string>();
        // Same context and run folder: the runner picks up the saved state, skips d0, and keeps
        // the first run's start time.
        var state = DiscoveryRunner.Run(Context(), CancellationToken.None, new Inline(p => stages.Add(p.Stage)));

        Assert.DoesNotContain("d0", stages);
        Assert.Equal(DiscoveryVerdict.Works, state.Verdict);
        Assert.Equal(new[] { "d0", "d1", "верификация", "финал", "счета" }, state.Done);
        Assert.Equal(cut.StartedUtc, state.StartedUtc);
    }

    private string Run => Path.Combine(_dir, "run");

    /// <summary>
    /// Defaults are target 40 and stop 80. The factory parses whatever values the runner passes, so
    /// each combination builds its own Climb.
    /// </summary>
    private DiscoveryContext Context(DiscoveryCriteria? criteria = null) => new(
        "Climb", "MNQ", Bars.Value,
        new Dictionary<string, string> { ["target"] = "40", ["stop"] = "80" },
        s => new StrategyDefinition("Climb", "Climb", "", s,
            _ => new Climb(int.Parse(s["target"]), int.Parse(s["stop"]))),
        (s, account) => new RunSettings("MNQ", Instrument.ByRoot("MNQ"), 0.50m, 1, 1, DailyLossMode.Research, account),
        From, To, new RunRegistry(Path.Combine(_dir, "runs.db")), "test", [AccountProfile.LucidFlex50k], 1,
        criteria ?? new DiscoveryCriteria(MinTradesBack: 20, MinWfWindows: 2, RandomEntryP: 1, RandomSimulations: 20),
        new DiscoveryPlan("Climb", [("target", "40:120:40")], [new DiscoverySecondary("stop", "40|80|120")], null, null, []),
        Run);

    /// <summary>Minute bars from 09:00 New York to the session's end, one tick up each minute, a fresh start each day.</summary>
    private static IReadOnlyDictionary<ContractSymbol, Bar[]> Climbing()
    {
        var calendar = SessionCalendar.ForRoot("MNQ");
        var bars = new Dictionary<ContractSymbol, List<Bar>>();
        for (var date = From; date <= To; date = date.AddDays(1))
        {
            // Days without a session are skipped and add no bars.
            if (calendar.Get(date) is not { } session) continue;
            var contract = ContractRollCalendar.Front("MNQ", date, calendar);
            var price = 70_000;
            for (var t = session.OpenMs; t < session.CloseMs; t += 60_000)
            {
                // Minutes outside the session or before 09:00 New York are skipped without raising
                // the price, so every kept bar opens at the previous bar's close.
                if (!SessionCalendar.Contains(session, t) || TradingCalendar.ToNewYork(t) < date.ToDateTime(new TimeOnly(9, 0))) continue;
                (bars.TryGetValue(contract, out var list) ? list : bars[contract] = []).Add(new Bar(t, price, price + 1, price, price + 1, 10));
                price++;
            }
        }
        return bars.ToDictionary(x => x.Key, x => x.Value.ToArray());
    }

    /// <summary>One long a day at 09:34 New York, stop and target in ticks from the bar's close.</summary>
    private sealed class Climb(int target, int stop) : IBarStrategy
    {
        /// <summary>
        /// The day of the last entry, so at most one trade is taken per New York day.
        /// </summary>
        private DateOnly? _done;

        public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
        {
            var ny = TradingCalendar.ToNewYork(bars.Current.OpenTimeMs);
            var day = DateOnly.FromDateTime(ny);
            // Only the minutes from 09:34 to 09:59 are eligible, and only when flat with no
            // pending entry, so normally the 09:34 bar enters.
            if (_done == day || ny.Hour != 9 || ny.Minute < 34 || execution.Position is not null || execution.HasPendingEntry) return;
            // Stop and target are measured in ticks from the signal bar's close; the one target
            // takes the single contract.
            execution.SubmitEntry(new EntryRequest(TradeSide.Long, EntryKind.Market, 1, null, bars.Current.Close - stop,
                [new ProfitTarget(bars.Current.Close + target, 1)]));
            _done = day;
        }
    }

    private sealed class Inline(Action<DiscoveryProgress> report) : IProgress<DiscoveryProgress>
    {
        public void Report(DiscoveryProgress value) => report(value);
    }
}
