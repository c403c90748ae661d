using FuturesTester.Data.Crypto;

namespace FuturesTester.Tests.Stubs;

public class BinanceStandInTests
{
    static DateOnly Yesterday => DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1);

    [Fact]
    public async Task CryptoImport_RefusesAFileThatDoesNotMatchItsChecksum()
    {
        // The bad day is two days ago, so yesterday can still be imported.
        var bad = Yesterday.AddDays(-1);
        var key = CryptoImporter.KlinesPrefix("BTCUSDT", false) + $"BTCUSDT-1m-{bad:yyyy-MM-dd}.zip";
        // Replacing that day's checksum file makes its zip fail the SHA-256 check.
        using var stub = new StandIn("--coins BTCUSDT --days 2", s => File.WriteAllText(
            Path.Combine(s.Data, "binance", "archive", key + ".CHECKSUM"), new string('0', 64) + "  " + Path.GetFileName(key) + "\n"));
        using var http = new HttpClient(stub.Handler());
        // Two attempts with no wait between them keep the failing download quick.
        var archive = new BinanceArchive(http, new ArchiveOptions(MaxAttempts: 2, Delay: (_, _) => Task.CompletedTask));
        var store = new CryptoStore(stub.Store);

        var report = await new CryptoImporter(archive, store).ImportMinutesAsync("BTCUSDT", delisted: false);

        Assert.Contains(report.Problems, p => p.StartsWith(key + ": не скачан") && p.Contains("SHA-256"));
        Assert.True(report.Interrupted);
        Assert.Equal("failed", SymbolManifest.Load(store.ManifestPath("BTCUSDT"), "BTCUSDT").Files[key].Status);
        // A failed day leaves no minutes behind, while yesterday imports all 1440.
        Assert.Empty(store.ReadMinutes("BTCUSDT", bad, bad));
        Assert.Equal(1440, store.ReadMinutes("BTCUSDT", Yesterday, Yesterday).Count());
    }
}
