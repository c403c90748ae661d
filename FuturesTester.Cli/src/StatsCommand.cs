/*
 * Builds a bench statistics report for one root. It loads the bars for each contract and runs the
 * diagnostic strategy through StrategyTestRunner over the requested window, with an optional
 * forward split and Monte Carlo simulations. The resulting parts are rendered as Markdown and
 * written to the reports folder. The StrictDll flag picks the daily loss mode and also changes the
 * file name. The method returns 0 on success and 2 when the runner rejects its arguments.
 */
using System.Diagnostics;
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;

namespace FuturesTester.Cli;

/// <summary>
/// Стендовый отчёт: бэктест + форвард-тест + Монте-Карло по частям прогона.
///
/// По умолчанию дневной лимит убытка скользящий; --strict-dll включает строгий
/// и пишет отчёт с суффиксом -strict.
/// </summary>
internal static class StatsCommand
{
    public static int Run(Options opts, Instrument instrument, Stopwatch sw)
    {
        var registry = new RunRegistry(RunRegistry.DefaultPath(opts.DataRoot));
        var settings = new RunSettings(
            opts.Root, instrument, 0.50m,
            DailyLossMode: opts.StrictDll ? DailyLossMode.Strict : DailyLossMode.Research);
        var barsByContract = ContractBarSource.Load(new DataStore(opts.DataRoot), opts.Root);

        StrategyTestResult result;
        try
        {
            // Only ArgumentException is turned into an exit code; any other exception thrown by
            // loading or running propagates to the caller.
            result = StrategyTestRunner.Run(barsByContract, StrategyCatalog.Diagnostic,
                opts.From, opts.To, opts.Forward, settings, registry,
                opts.Simulations, CodeVersion());
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            // Exit code 2 separates rejected input from a finished report (0).
            return 2;
        }

        string markdown;
        string summary;
        // Two parts are read as backtest followed by forward; in every other case only the first
        // part is reported, as a single whole.
        if (result.Parts.Count == 2)
        {
            var back = result.Parts[0].Report;
            var forward = result.Parts[1].Report;
            markdown = StatisticsReport.ToMarkdown(back, forward, result.Split.Text);
            summary = $"Backtest {back.Summary.Trades} trades, {back.Summary.ExpectancyR:0.000} R; " +
                      $"forward {forward.Summary.Trades} trades, {forward.Summary.ExpectancyR:0.000} R.";
        }
        else
        {
            var whole = result.Parts[0].Report;
            markdown = StatisticsReport.ToMarkdown(whole);
            summary = $"{whole.Summary.Trades} trades, expectancy {whole.Summary.ExpectancyR:0.000} R (no forward test).";
        }
        // The Monte Carlo section is appended in both branches and covers every part of the run.
        markdown += Environment.NewLine + StatisticsReport.MonteCarloMarkdown(result.Parts);

        Directory.CreateDirectory(opts.ReportsRoot);
        // The suffix keeps strict and default reports apart, for example root ABC gives
        // stats-ABC.md or stats-ABC-strict.md.
        var path = Path.Combine(opts.ReportsRoot,
            $"stats-{opts.Root}{(opts.StrictDll ? "-strict" : "")}.md");
        File.WriteAllText(path, markdown);

        // The elapsed time runs from whenever the caller started the stopwatch, not from the start
        // of this method.
        Console.WriteLine($"{summary} Report done in {sw.Elapsed.TotalSeconds:F0} s: {path}");
        return 0;
    }

    /// <summary>Версия кода для отчёта — короткий хеш коммита; иначе "unknown".</summary>
    private static string CodeVersion()
    {
        // Any failure to start or query git, such as git not being installed, falls through to
        // "unknown".
        try
        {
            var psi = new ProcessStartInfo("git", "rev-parse --short HEAD")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var process = Process.Start(psi)!;
            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full output pipe while this process waits for it.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            // Empty output, for example when git writes only an error, also counts as an unknown
            // version.
            return output.Length > 0 ? output : "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}
