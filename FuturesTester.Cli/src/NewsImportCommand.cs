using System.Diagnostics;
using FuturesTester.Statistics.News;

namespace FuturesTester.Cli;

/// <summary>
/// `news import` downloads the US macro calendar (importance 1 and 2) from the TradingView economic calendar -- the free
/// feed with history back to 1990, announcement date and time down to the second, the category and person of every
/// release -- and rebuilds the levels file the news sessions are cut by.
/// The calendar keeps its history across runs: a fresh import starts from the data already on disk, and every event is
/// kept until a later import supplies an identical copy.
/// </summary>
static class NewsImportCommand
{
    const string Feed = "https://economic-calendar.tradingview.com/events";

    /// <summary>Downloads the range month by month, keeps its already-imported events, rebuilds and saves the calendar, returns a shell exit code.</summary>
    public static int Run(Options opts, Stopwatch sw)
    {
        var path = NewsCalendar.DefaultPath(opts.DataRoot);
        var kept = NewsCalendar.Load(path);

        // An imported calendar starts in December 2019: a -from on or before 2020-01-02 falls back to that start, a later
        // one is taken as stated.
        // The window runs two weeks past today, so the reaction filter always declares the days this import fetched --
        // TradingView also carries a handful of scheduled future releases with full actuals, and the filter cannot tell
        // those apart from backfill without a frontier.
        var from = opts.From <= new DateOnly(2020, 1, 2) ? new DateOnly(2019, 12, 1) : opts.From;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // The reassignment of today only runs when the requested end is more than two weeks out;
        // it re-reads the clock and the window ends fourteen days past it, otherwise -to is used
        // as given.
        var to = opts.To > today.AddDays(14) ? (today = DateOnly.FromDateTime(DateTime.UtcNow)).AddDays(14) : opts.To;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Add("Origin", "https://www.tradingview.com");
        http.DefaultRequestHeaders.Add("Referer", "https://www.tradingview.com/");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Macintosh) FuturesTester/1.0");

        var months = 0;
        var received = 0;
        foreach (var (start, end) in NewsCalendar.Months(from, to))
        {
            // The end is stepped back one millisecond so the query stops just before the next
            // month begins and the two windows do not share an instant, e.g. a month ending
            // 2024-02-01T00:00:00 asks up to 2024-01-31T23:59:59.999Z.
            var url = $"{Feed}?from={start:yyyy-MM-ddTHH:mm:ss.000Z}&to={end.AddMilliseconds(-1):yyyy-MM-ddTHH:mm:ss.fffZ}&countries=US";
            var json = http.GetStringAsync(url).GetAwaiter().GetResult();
            var batch = NewsCalendar.ParseTradingView(json);

            // One month never holds anywhere near the feed's per-request cap, so hitting it means the window was cut short.
            if (batch.Count >= 2000)
                throw new InvalidDataException($"{start:yyyy-MM}: the feed hit its limit of 2 000 events; the month would be cut");

            // Merging after every month means a failure further on leaves the earlier months
            // merged only in memory; nothing is saved until the loop completes.
            kept = NewsCalendar.Merge(kept, batch);
            months++;
            received += batch.Count;
            // A short pause between monthly requests spaces out the calls to the public feed.
            Thread.Sleep(400);
        }

        NewsCalendar.Save(path, kept);
        var moments = NewsMoments.Build(kept, NewsGroups.DefaultKeys);
        Console.WriteLine(
            $"{months} months, {received} events received; calendar {kept.Count} events " +
            $"({Day(kept.FirstOrDefault())} to {Day(kept.LastOrDefault())}), {moments.Count} important news moments, " +
            $"in {sw.Elapsed.TotalSeconds:F0} s: {path}");

        // Not a session to run, but worth seeing: the size of every catalogued session and how little of it is the big one.
        foreach (var group in NewsGroups.All)
        {
            // Each group is built on its own key alone, so these counts can overlap and need not
            // sum to the combined total above.
            var own = NewsMoments.Build(kept, new HashSet<string> { group.Key }).Count;
            Console.WriteLine($"  {group.Key,-8} {own,5}  {group.Name}");
        }
        return 0;
    }

    /// <summary>
    /// Used on the first and last events, so the printed range assumes the calendar is kept in time
    /// order; an empty calendar prints "-".
    /// </summary>
    internal static string Day(NewsEvent? e) => e is null ? "-" : DateTimeOffset.FromUnixTimeMilliseconds(e.TimeMs).ToString("yyyy-MM-dd");
}
