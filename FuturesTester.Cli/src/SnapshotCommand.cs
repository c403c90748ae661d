using System.Globalization;
using System.Text;
using FuturesTester.Data.Import;
using FuturesTester.Engine.Contracts;

namespace FuturesTester.Cli;

/// <summary>
/// Builds the continuous series for a root and period from the contract bars and dumps
/// an exact, replayable description of it (days, sessions, bar hashes, rolls), so a second
/// implementation can be compared with it byte for byte.
/// </summary>
internal static class SnapshotCommand
{
    public static int Run(Options opts)
    {
        var store = new DataStore(opts.DataRoot);
        var bars = FuturesTester.Engine.Contracts.ContractBarSource.Load(store, opts.Root);
        var series = new ContinuousSeries(opts.Root, opts.From, opts.To, bars,
            FuturesTester.Engine.Sessions.SessionCalendar.ForRoot(opts.Root));

        var sb = new StringBuilder();
        sb.AppendLine($"# {opts.Root} {opts.From:yyyy-MM-dd}..{opts.To:yyyy-MM-dd}");
        foreach (var day in series.Days)
        {
            // The day hash covers every bar value of the day.
            var hash = 14695981039346656037UL;
            foreach (var b in day.Bars)
                foreach (var v in new long[] { b.OpenTimeMs, b.Open, b.High, b.Low, b.Close, b.Volume })
                    hash = (hash ^ (ulong)v) * 1099511628211UL; // FNV-1a

            // Everything a trading day depends on besides the bars themselves.
            sb.AppendLine(string.Join(' ',
                day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                day.Contract,
                day.Available ? "+" : "-",
                day.Segment,
                day.AccumulatedAdjustmentTicks,
                day.Bars.Count,
                $"{day.Session.OpenMs}",
                $"{day.Session.CloseMs}",
                day.Session.IsEarlyClose ? "E" : "",
                string.Join(',', day.Session.Pauses.Select(p => $"{p.StartMs}-{p.EndMs}")),
                hash.ToString("x16")));
        }
        // Rolls go after all days; a missing difference or sample time prints as "-" to keep the
        // field count constant.
        foreach (var s in series.Rolls)
            sb.AppendLine($"roll {s.From} {s.To} {s.FirstNewDate:yyyy-MM-dd} " +
                          $"{s.DifferenceTicks?.ToString() ?? "-"} {s.SampleCount} " +
                          $"{(s.LastSampleMs?.ToString() ?? "-")} {(s.IsApproximate ? "approx" : "")}");

        Directory.CreateDirectory(opts.ReportsRoot);
        var path = Path.Combine(opts.ReportsRoot, $"series-{opts.Root}.txt");
        // Line endings are normalized to LF so dumps made on Windows and Linux compare byte for
        // byte.
        File.WriteAllText(path, sb.ToString().Replace("\r\n", "\n"));
        Console.WriteLine($"{opts.Root}: {series.Days.Count} days, {series.Rolls.Count} rolls -> {path}");
        return 0;
    }
}
