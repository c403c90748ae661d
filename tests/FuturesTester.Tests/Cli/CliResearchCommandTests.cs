/*
 * Runs each research command of the command-line program against inputs made by a fresh CliInputs
 * per test. Each test then checks the exit code, the console text, and the report, CSV or JSON
 * files the command writes under that instance's folders. Most tests take the argument list from
 * w.Args(command). The crypto tests build theirs by hand with --data and --reports. The last test
 * skips the program and calls FomcStudy directly on hand-built minute bars, tracing the fade,
 * limit and reversal measures tick by tick.
 */
using System.Text.Json;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Statistics.Research;

namespace FuturesTester.Tests.Cli;

/// <summary>The strategy, news, trap and crypto commands, run by the built program on the inputs each test makes.</summary>
public class CliResearchCommandTests
{
    /// <summary>
    /// Joins the inputs' root folder with the given parts in order, so Read(w, "reports",
    /// "stats-MNQ.md") reads that report under w.Dir.
    /// </summary>
    private static string Read(CliInputs w, params string[] path) => File.ReadAllText(Path.Combine([w.Dir, .. path]));

    [Fact]
    public void Stats_OneDiagnosticTradeADay()
    {
        // The inputs are disposed when the method returns, so each test works on its own set.
        using var w = new CliInputs();
        // Run returns the process exit code and its captured console text; the code is checked
        // first so a failed run shows as a nonzero code rather than a missing string.
        var (code, output) = w.Run(w.Args("stats"));
        Assert.Equal(0, code);
        // The same 22 DiagnosticLong trades appear in the engine snapshot and the account check
        // below, so all three commands must agree on the day count.
        Assert.Contains("22 trades", output);
        Assert.Contains("DiagnosticLong", Read(w, "reports", "stats-MNQ.md"));
        // Besides the report, the command records the run in runs.db at the inputs' root.
        Assert.True(File.Exists(Path.Combine(w.Dir, "runs.db")));
    }

    [Fact]
    public void EngineSnapshot_RunsEveryStrategy()
    {
        using var w = new CliInputs();
        Assert.Equal(0, w.Run(w.Args("engine-snapshot")).Code);
        var text = Read(w, "reports", "engine-MNQ.txt");
        // The header carries one segment and the same 22 trades that stats reports.
        Assert.Contains("## DiagnosticLong: segments 1, trades 22", text);
        Assert.Contains("## NewsFade", text);
    }

    [Fact]
    public void AccountCheck_SameTradesOnBothSides()
    {
        using var w = new CliInputs();
        Assert.Equal(0, w.Run(w.Args("account-check", "--strategy", "DiagnosticLong")).Code);
        // The row must show 22 trades on both sides, no unfinished trades, and every cut-off
        // counter at zero.
        Assert.Contains("| Сделок на счёте | 22 (+0 незавершённых) | 22 (обрезано: лимит дня 0, слив 0, неизвестно 0) |",
            Read(w, "reports", "account-check-MNQ-DiagnosticLong.md"));
    }

    [Fact]
    public void Optimize_TriesEveryValue()
    {
        using var w = new CliInputs();
        // Two values for stop_ticks give the two combinations, and --cores 1 keeps the search on
        // one core. --min-trades 10 lies below the 14 trades each row shows.
        var (code, output) = w.Run(w.Args("optimize", "--strategy", "DiagnosticLong", "--vary", "stop_ticks=40|80", "--cores", "1", "--min-trades", "10"));
        Assert.Equal(0, code);
        Assert.Contains("2 combinations", output);
        var report = Read(w, "reports", "optimize-MNQ-DiagnosticLong.md");
        Assert.Contains("| stop_ticks=40 | 14 |", report);
        Assert.Contains("| stop_ticks=80 | 14 |", report);
    }

    [Fact]
    public void Discover_CopiesTheRunReport()
    {
        using var w = new CliInputs();
        var (code, output) = w.Run(w.Args("discover", "--strategy", "BoxTrap", "--cores", "1"));
        Assert.Equal(0, code);
        Assert.Contains("combinations in", output);
        // Exactly one run folder under discovery may end in -BoxTrap-cli, and its report.md must
        // match the copy in reports character for character.
        var run = Assert.Single(Directory.GetDirectories(Path.Combine(w.Dir, "discovery"), "*-BoxTrap-cli"));
        Assert.Equal(File.ReadAllText(Path.Combine(run, "report.md")), Read(w, "reports", "discovery-MNQ-BoxTrap.md"));
    }

    /// <summary>
    /// The first two commands read 6 releases and the final variant reads 8; each writes
    /// reports/&lt;command&gt;-MNQ.md.
    /// </summary>
    [Theory]
    [InlineData("news-surprise", "6 releases")]
    [InlineData("news-first-minute", "6 releases")]
    [InlineData("news-surprise-final", "8 releases")]
    public void NewsSurprise_ReadsTheReleases(string command, string releases)
    {
        using var w = new CliInputs();
        var (code, output) = w.Run(w.Args(command));
        Assert.Equal(0, code);
        Assert.Contains(releases, output);
        Assert.True(File.Exists(Path.Combine(w.Reports, $"{command}-MNQ.md")));
    }

    [Fact]
    public void NewsTrend_MeasuresTheDays()
    {
        using var w = new CliInputs();
        var (code, output) = w.Run(w.Args("news-trend"));
        Assert.Equal(0, code);
        Assert.Contains("16 days", output);
        // The backtest row for days with news must count 2 of the 16 days.
        Assert.Contains("| бэктест | с новостью | 2 |", Read(w, "reports", "news-trend-MNQ.md"));
    }

    [Fact]
    public void Fomc_TheDecisionDayReverses()
    {
        using var w = new CliInputs();
        // Starting at 2019-12-02 leaves one FOMC day against 31 control days. The report writes
        // the +8,0 move with a decimal comma.
        var (code, output) = w.Run(w.Args("fomc", "--from", "2019-12-02"));
        Assert.Equal(0, code);
        Assert.Contains("1 FOMC days, 31 control days", output);
        Assert.Contains("| 11.12.2019 | бэктест | +8,0 | да |", Read(w, "reports", "fomc-MNQ.md"));
    }

    [Fact]
    public void Traps_WritesTableAndReport()
    {
        using var w = new CliInputs();
        var (code, output) = w.Run(w.Args("traps"));
        Assert.Equal(0, code);
        // The CSV has a header line, so its data rows are the line count minus one, and the
        // console must report that many traps.
        var rows = File.ReadAllLines(Path.Combine(w.Dir, "research", "traps-MNQ.csv")).Length - 1;
        Assert.Contains($"{rows} traps (", output);
        Assert.True(rows > 0);
        Assert.True(File.Exists(Path.Combine(w.Reports, "traps-MNQ.md")));
    }

    [Fact]
    public void TrapTrades_WritesTheWindowsMinutesAndTrades()
    {
        using var w = new CliInputs();
        var (code, output) = w.Run(w.Args("trap-trades"));
        Assert.Equal(0, code);
        // The JSON file name carries the date range the command covered, 20200102 to 20200131.
        using var json = JsonDocument.Parse(Read(w, "research", "trap-trades-MNQ-20200102-20200131.json"));
        Assert.Equal("MNQ", json.RootElement.GetProperty("symbol").GetString());
        int trades = json.RootElement.GetProperty("trades").GetArrayLength(), minutes = json.RootElement.GetProperty("minutes").GetArrayLength();
        Assert.Contains($"{trades} trades, {minutes} minutes", output);
        // More than 20 × 1300 = 26,000 minute records must come back along with at least one
        // trade.
        Assert.True(trades > 0 && minutes > 20 * 1300);
    }

    [Fact]
    public void Rules_ScoresRulesOfBothRoots()
    {
        using var w = new CliInputs();
        var (code, output) = w.Run(w.Args("rules"));
        Assert.Equal(0, code);
        Assert.Contains("up to 3 conditions:", output);
        // More than one line means at least one scored rule beyond the CSV header.
        Assert.True(File.ReadAllLines(Path.Combine(w.Dir, "research", "rules-MNQ.csv")).Length > 1);
        Assert.True(File.Exists(Path.Combine(w.Reports, "rules-MNQ.md")));
    }

    [Fact]
    public void CryptoQueue_AddsTheJob()
    {
        using var w = new CliInputs();
        // This command takes --symbol instead of w.Args, and the queue file must then contain the
        // symbol as a quoted JSON string.
        var (code, output) = w.Run("crypto-queue", "--symbol", "BTCUSDT", "--data", w.Data, "--reports", w.Reports);
        Assert.Equal(0, code);
        Assert.Contains("В очереди: BTCUSDT", output);
        Assert.Contains("\"BTCUSDT\"", Read(w, "data", "crypto", "binance-um", "queue.json"));
    }

    [Fact]
    public void CryptoTest_RunsOnTheStoredMinutes()
    {
        using var w = new CliInputs();
        // From 2 to 10 January inclusive is nine calendar days, which matches the nine days with
        // minutes and the nine trades, all of them finished.
        var (code, output) = w.Run("crypto-test", "--symbol", CliInputs.Coin, "--from", "2025-01-02", "--to", "2025-01-10",
            "--no-tape", "--data", w.Data, "--reports", w.Reports);
        Assert.Equal(0, code);
        Assert.Contains("дней с минутками 9", output);
        Assert.Contains("сделок 9 (завершено 9)", output);
    }

    /// <summary>
    /// ATR 4 before 14:00 at 1000; 14:02 touches the buy limit without going through it; by 14:05 up 3;
    /// 14:05 goes through both ±1 ATR limits; then 990 to 16:00.
    /// </summary>
    [Fact]
    public void FomcStudy_FadeLimitsAndReversal()
    {
        // Milliseconds in one minute, used to step bar open times.
        const long min = 60_000;
        // 14:00 New York on 29 January 2020, turned into UTC milliseconds as the decision moment.
        long at = TradingCalendar.NewYorkToUtcMs(new DateTime(2020, 1, 29, 14, 0, 0));
        // Range(-120, 120) yields offsets −120 to −1, so 120 flat bars cover 12:00–13:59. Each has
        // a 4-point high-low range and closes at 1000.
        var bars = Enumerable.Range(-120, 120).Select(m => new Bar(at + m * min, 1000, 1002, 998, 1000, 1)).ToList();
        (int O, int H, int L, int C)[] after = [(1000, 1001, 999, 1001), (1001, 1003, 1000, 1002), (1002, 1002, 996, 1000),
            (1000, 1001, 999, 1001), (1001, 1003, 1001, 1003), (1003, 1005, 995, 995)];
        // Bars from 14:00 to 15:59: the six scripted minutes 14:00–14:05, then 114 minutes pinned
        // at 990.
        for (int m = 0; m < 120; m++)
        {
            var (o, h, l, c) = m < after.Length ? after[m] : (990, 990, 990, 990);
            bars.Add(new Bar(at + m * min, o, h, l, c, 1));
        }

        // The result is nullable, and ! asserts a day was built from these bars.
        var day = FomcStudy.Day(new DateOnly(2020, 1, 29), bars, at, true)!;

        // Before is the 1000 close ahead of 14:00, and After holds all 120 bars from 14:00 on.
        Assert.Equal((1000, 4.0, 120), (day.Before, day.AtrTicks, day.After.Count));
        // Short at 1003 − 2, out at the 15:00 close 990 less a tick; worst at 14:05's high.
        Assert.Equal(new FomcTrade(10, -4), FomcStudy.Fade(day, 5, 60, 2, 1));
        // Both limits in 14:05: the buy at 996 (−7) is worse than the sell at 1004 (+13).
        Assert.Equal(new FomcTrade(-7, -6), FomcStudy.Limits(day, 1.0, 120, 1));
        // At 2 ATR the buy limit sits at 992, which only the 990 bars cross. The closing 990 less
        // a tick gives 989 − 992 = −3, and the worst point is the 990 low, 990 − 992 = −2.
        Assert.Equal(new FomcTrade(-3, -2), FomcStudy.Limits(day, 2.0, 120, 1));
        Assert.False(FomcStudy.Reversed(day));
        // With every close after 14:00 set to 1000, the 3-point rise by 14:05 is gone and Fade
        // returns null instead of a trade.
        Assert.Null(FomcStudy.Fade(day with { After = [.. day.After.Select(b => b with { Close = 1000 })] }, 5, 60, 2, 1));
    }
}
