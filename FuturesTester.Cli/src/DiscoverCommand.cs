/*
 * Runs one strategy's discovery job from the command line and copies the resulting Markdown report
 * into the reports folder. Run merges --set overrides into the module's starting settings and
 * packs everything into a DiscoveryContext. The context's Build and Settings delegates let the
 * runner turn each candidate setting set into a strategy definition and run settings.
 * DiscoveryRunner.Run keeps its state, including report.md, in a timestamped run directory.
 * Progress comes back through Inline, and File.Copy afterwards throws if report.md was not written
 * there.
 */
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Risk;
using FuturesTester.Levels;
using FuturesTester.Statistics;
using FuturesTester.Statistics.Discovery;
using FuturesTester.Statistics.News;
using FuturesTester.Web;

namespace FuturesTester.Cli;

internal static class DiscoverCommand
{
    /// <summary>Разведка: запуск фоновой задачи обнаружения из командной строки.</summary>
    public static int Run(Options opts, System.Diagnostics.Stopwatch sw)
    {
        // With no --strategy option the command falls back to NewsFade.
        var name = opts.Strategy ?? "NewsFade";
        var module = CliStrategies.Get(opts.DataRoot, name);
        // Each --set value is split on the first '=' only, so "a=b=c" becomes key "a" with value
        // "b=c", and a value without '=' maps to an empty string; ToDictionary throws if the same
        // key is given twice.
        var overrides = (opts.Sets ?? new List<string>())
            .Select(x => x.Split('=', 2))
            .ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : "");
        // StartFrom receives the overrides, and its result, copied into a new dictionary, becomes
        // the context's Base.
        var defaults = new Dictionary<string, string>(module.StartFrom(overrides));
        // Discovery run directories live next to the run registry file, under a "discovery"
        // subfolder.
        var reportsDir = Path.GetDirectoryName(RunRegistry.DefaultPath(opts.DataRoot))!;
        var runDir = Path.Combine(reportsDir, "discovery", $"{DateTime.Now:yyyyMMdd-HHmmss}-{name}-cli");
        var ctx = new DiscoveryContext(
            name,
            opts.Root,
            Bars: ContractBarSource.Load(new DataStore(opts.DataRoot), opts.Root),
            Base: defaults,
            Build: s => module.Build(s, opts.Root, null),
            Settings: (s, account) => new RunSettings(
                opts.Root, Instrument.ByRoot(opts.Root), 0.50m,
                module.SlippageTicks(s), module.SlippageTicks(s),
                Engine.Replay.DailyLossMode.Research, account),
            From: opts.From,
            To: opts.To,
            Registry: new(RunRegistry.DefaultPath(opts.DataRoot)),
            CodeVersion: "cli",
            Accounts: new[] { AccountProfile.LucidFlex50k },
            Parallelism: TestService.Cores(opts.Cores, Environment.ProcessorCount, TestService.PerformanceCores()),
            Criteria: new DiscoveryCriteria(100, 0.5, 0.5, 0.05, 24, 6, 6, 0.6, 0.5, 2, 0.6, 0.5, 3, 0.05, 0.1, "60/20/20", 300, 4),
            Plan: (module.Plan ?? throw new ArgumentException("Для стратегии «" + name + "» нет плана исследования"))
                .WithViewed(new(RunRegistry.DefaultPath(opts.DataRoot)), opts.Root, DateTime.UtcNow),
            StateDir: runDir,
            StartFrom: opts.Sets is { Count: > 0 } ? "настройки из --set" : "настройки по умолчанию",
            PlanAtFinal: null);

        // Holds the last printed stage; the lambda captures it, so repeated reports of one stage
        // print nothing.
        var last = "";
        var result = DiscoveryRunner.Run(ctx, CancellationToken.None, new Inline(p =>
        {
            // Не перерисовывая строку за строкой — только момент смены этапа.
            if (p.Stage == last) return;
            last = p.Stage;
            Console.WriteLine($"{p.Stage} ({sw.Elapsed.TotalSeconds:F0} s)");
        }));
        // The copy has a fixed name per root and strategy, so a later run for the same pair
        // overwrites it.
        Directory.CreateDirectory(opts.ReportsRoot);
        var saved = Path.Combine(opts.ReportsRoot, $"discovery-{opts.Root}-{name}.md");
        File.Copy(Path.Combine(runDir, "report.md"), saved, overwrite: true);
        Console.WriteLine($"{DiscoveryReport.VerdictText(result.Verdict)}: {result.Summary}");
        // Elapsed time comes from the caller's stopwatch, so it also counts work done before Run.
        Console.WriteLine($"{result.Combinations} combinations in {sw.Elapsed.TotalSeconds:F0} s; report {saved}");
        return 0;
    }

    /// <summary>
    /// Calls the delegate synchronously inside Report, unlike Progress&lt;T&gt;, which posts to a
    /// captured synchronization context.
    /// </summary>
    private sealed class Inline : IProgress<DiscoveryProgress>
    {
        private readonly Action<DiscoveryProgress> report;
        public Inline(Action<DiscoveryProgress> report) => this.report = report;
        public void Report(DiscoveryProgress value) => report(value);
    }
}
