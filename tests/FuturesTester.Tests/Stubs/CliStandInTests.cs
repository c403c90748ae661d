using System.Text.Json;
using FuturesTester.Data.Crypto;
using FuturesTester.Statistics.News;

namespace FuturesTester.Tests.Stubs;

/// <summary>The console program's outside jobs, run as its user runs them, against the stand-ins.</summary>
public class CliStandInTests
{
    static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);
    static string Day(DateOnly d) => d.ToString("yyyy-MM-dd");

    [Fact]
    public void CryptoImport_LoadsACoinsMinutesFundingMarkAndTrades()
    {
        using var stub = new StandIn("--coins BTCUSDT,ETHUSDT --days 2");
        DateOnly first = Today.AddDays(-2), last = Today.AddDays(-1);

        var (code, output) = stub.Cli("crypto-import", "--symbol", "ETHUSDT", "--trades", "--from", Day(first), "--to", Day(last),
            "--data", stub.Store, "--reports", stub.Dir);

        Assert.True(code == 0, output);
        var store = new CryptoStore(stub.Store);
        var minutes = store.ReadMinutes("ETHUSDT", first, last).ToList();
        Assert.Equal(2 * 1440, minutes.Count);
        Assert.Equal([first, last], store.TradeDays("ETHUSDT"));
        Assert.Equal(minutes.Sum(b => b.Trades), store.ReadTrades("ETHUSDT", first)!.Value.Trades.Count
                                                 + store.ReadTrades("ETHUSDT", last)!.Value.Trades.Count);
        Assert.Equal(2 * 1440, store.ReadMarkMinutes("ETHUSDT", first, last).Count);
        // funding of the current month and the minutes after the archive come from the exchange
        Assert.Contains(store.ReadFunding("ETHUSDT"), r => r.TimeMs == CryptoStore.DayStartMs(last) + 16 * 3_600_000);
        Assert.NotEmpty(store.ReadRestTail("ETHUSDT"));
        Assert.Equal(CoinState.Trading, CoinRegistry.Load(CoinRegistry.PathIn(store)).Find("ETHUSDT")!.State);
        Assert.NotNull(MarginBrackets.Latest(store, "ETHUSDT"));
    }

    [Fact]
    public void CryptoSymbols_RegistersEveryListedCoin()
    {
        using var stub = new StandIn("--coins BTCUSDT,ETHUSDT --days 1");

        var (code, output) = stub.Cli("crypto-symbols", "--data", stub.Store, "--reports", stub.Dir);

        Assert.True(code == 0, output);
        var listed = Directory.GetFiles(Path.Combine(stub.Data, "binance", "exchange"), "*.json")
            .Select(Path.GetFileNameWithoutExtension).Order().ToList();
        var registry = CoinRegistry.Load(CoinRegistry.PathIn(new CryptoStore(stub.Store)));
        Assert.Equal(listed, registry.Coins.Select(c => c.Symbol).Order().ToList());
        Assert.All(registry.Coins, c => Assert.Equal(CoinState.Trading, c.State));
    }

    [Fact]
    public void CryptoRun_LoadsWhatWasQueued()
    {
        using var stub = new StandIn("--coins BTCUSDT --days 2");
        var day = Today.AddDays(-1);

        var queued = stub.Cli("crypto-queue", "--symbol", "BTCUSDT", "--trades", "--from", Day(day), "--to", Day(day), "--data", stub.Store, "--reports", stub.Dir);
        Assert.True(queued.Code == 0, queued.Output);
        var (code, output) = stub.Cli("crypto-run", "--data", stub.Store, "--reports", stub.Dir);

        Assert.True(code == 0, output);
        var store = new CryptoStore(stub.Store);
        Assert.Empty(new CryptoQueue(store).Read());
        Assert.Contains(day, store.TradeDays("BTCUSDT"));
        Assert.Equal(2 * 1440, store.ReadMinutes("BTCUSDT", day.AddDays(-1), day).Count());
    }

    [Fact]
    public void NewsImport_WritesTheUsEventsOfTheFeed()
    {
        using var stub = new StandIn("--coins BTCUSDT --days 1");
        DateOnly from = Today.AddDays(-20), to = Today.AddDays(3);

        var (code, output) = stub.Cli("news-import", "--from", Day(from), "--to", Day(to), "--data", stub.Store, "--reports", stub.Dir);

        Assert.True(code == 0, output);
        using var feed = JsonDocument.Parse(File.ReadAllText(Path.Combine(stub.Data, "tradingview", "events.json")));
        var start = new DateTimeOffset(from.Year, from.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var end = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var expected = feed.RootElement.EnumerateArray()
            .Where(e => e.GetProperty("country").GetString() == "US")
            .Where(e => DateTimeOffset.Parse(e.GetProperty("date").GetString()!) is var at && at >= start && at < end)
            .Select(e => e.GetProperty("id").GetString()!).Order().ToList();
        Assert.NotEmpty(expected);
        Assert.Equal(expected, NewsCalendar.Load(NewsCalendar.DefaultPath(stub.Store)).Select(e => e.Id).Order().ToList());
    }
}
