/*
 * Runs the instrument check over the data store, and over the MotiveWave cache when one exists,
 * with the session calendar's last covered date. It writes a Markdown report with a summary table
 * and a detail section for each item that has details. It then echoes every item to the console
 * and turns the overall level into the exit code.
 */
using FuturesTester.Data.Import;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Engine.Checks;
using FuturesTester.Engine.Sessions;
using System.Text;

namespace FuturesTester.Cli;

internal static class CheckCommand
{
    public static int Run(Options opts)
    {
        // Without a cache folder the check still runs, with a null cache.
        MwCache? cache = Directory.Exists(opts.CacheRoot) ? new MwCache(opts.CacheRoot) : null;
        CheckReport report = InstrumentCheck.Run(opts.Root, new DataStore(opts.DataRoot), cache, SessionCalendar.LastCoveredDate);
        StringBuilder md = new();
        md.AppendLine($"# Проверка инструмента {report.Root}: {Word(report.Level)}").AppendLine();
        md.AppendLine($"Собрана {DateTime.Now:yyyy-MM-dd HH:mm}; только чтение кэша MotiveWave и хранилища. Время — Нью-Йорк. " +
                      $"Календарь до {SessionCalendar.LastCoveredDate:yyyy-MM-dd}.").AppendLine();
        md.AppendLine("| Что | Итог | Словами |").AppendLine("|---|---|---|");
        foreach (CheckItem item in report.Items)
            md.AppendLine($"| {item.Topic} | {Word(item.Level)} | {item.Words.Replace("|", "/")} |");
        foreach (CheckItem item in report.Items.Where(i => i.Details is { Count: > 0 }))
        {
            md.AppendLine().AppendLine($"## {item.Topic}").AppendLine();
            // At most 400 detail lines are listed; the rest are only counted, e.g. 450 details
            // leave "и ещё 50".
            foreach (string line in item.Details!.Take(400)) md.AppendLine($"- {line}");
            if (item.Details!.Count > 400) md.AppendLine($"- … и ещё {item.Details.Count - 400}");
        }
        Directory.CreateDirectory(opts.ReportsRoot);
        string path = Path.Combine(opts.ReportsRoot, "check-" + report.Root + ".md");
        File.WriteAllText(path, md.ToString());
        foreach (CheckItem item in report.Items)
            Console.WriteLine($"{Word(item.Level),-8} {item.Topic}: {item.Words}");
        Console.WriteLine($"{report.Root}: {Word(report.Level)}. Report: {path}");
        // Only Red fails the run; Yellow and Green both return 0.
        return report.Level == CheckLevel.Red ? 1 : 0;
    }

    /// <summary>
    /// Any level other than Green or Yellow reads as red.
    /// </summary>
    private static string Word(CheckLevel l) => l switch { CheckLevel.Green => "зелёный", CheckLevel.Yellow => "жёлтый", _ => "красный" };
}
