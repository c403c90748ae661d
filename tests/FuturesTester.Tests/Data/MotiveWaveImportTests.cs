/*
 * Drives the MotiveWave import path on files made by CacheFiles. MwCache finds contract folders
 * per data source, Importer turns their bar and tick files into BarFile and TickFile data in a
 * DataStore, and ImportProblems splits errors into new ones and ones already listed as known.
 * Float prices become integer ticks at MNQ's quarter point, so 21000.25 becomes 84001. The
 * remaining tests read daily bar files and roll-date JSON, and rebuild missing minutes from stored
 * ticks with BarsFromTicks.
 */
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;

namespace FuturesTester.Tests.Data;

public class MotiveWaveImportTests
{
    // Monday 2026-01-05 15:00 UTC (10:00 New York), its hour and its cache week.
    private const long T = 1_767_625_200_000, Min = 60_000;
    /// <summary>
    /// Hour is 1,767,625,200,000 / 3,600,000 = 491,007. Week is the cache week number. Both are
    /// used as file-name stems.
    /// </summary>
    private static readonly long Hour = T / 3_600_000, Week = T / MwBarFileReader.WeekMs;
    private static readonly Instrument Mnq = Instrument.ByRoot("MNQ");

    [Fact]
    public void Import_RithmicAndCqgFolders_StoresBarsAndTicks()
    {
        using var files = new CacheFiles();
        var cache = new MwCache(files.Folder("cache"));
        var store = new DataStore(files.Folder("data"));
        var rithmic = files.Folder("cache", "RITHMIC", "MNQH6");
        // The week file starts at the week's first moment. Its second minute has zero volume, and
        // the RITHMIC result counts it as a settlement marker and leaves it out of the stored
        // bars.
        File.WriteAllBytes(Path.Combine(rithmic, $"{Week}.bar_data1"), CacheFiles.Bars(Week * MwBarFileReader.WeekMs, 1,
            new MwBar(T, 21000.25f, 21001f, 20999.5f, 21000.5f, 12), new MwBar(T + Min, 21000.5f, 21000.5f, 21000f, 21000f, 0)));
        // Two versions of one hour: a loose file with one tick and an archive entry with two; the larger wins.
        File.WriteAllBytes(Path.Combine(rithmic, $"{Hour}.tick_data"),
            CacheFiles.Ticks(Hour * 3_600_000, (5, 1, 21000.5f, 21000.5f, 21000.25f)));
        CacheFiles.Zip(Path.Combine(rithmic, "ticks.zip"), $"{Hour}.tick_data", CacheFiles.Ticks(Hour * 3_600_000,
            (5, 1, 21000.5f, 21000.5f, 21000.25f), (9, 3, 21000.25f, 21000.5f, 21000.25f)));
        // The folder names MNQH6 and MNQH26 both resolve to the same MNQ March 2026 contract.
        var cqg = files.Folder("cache", "CQG", "MNQH26");
        File.WriteAllBytes(Path.Combine(cqg, $"{Week}.bar_data1"), CacheFiles.Bars(Week * MwBarFileReader.WeekMs, 1,
            new MwBar(T, 21000f, 21000f, 21000f, 21000f, 4)));

        // Sources come back CQG first, so bars[1] below is the RITHMIC result.
        var folders = cache.FindContracts("MNQ").ToList();
        var bars = folders.Select(f => Importer.ImportBars(f, Mnq, store)).ToList();
        var ticks = Importer.ImportTicks(folders.Single(f => f.Source == "RITHMIC"), Mnq, store);

        var contract = new ContractSymbol("MNQ", 'H', 2026);
        Assert.Equal([("CQG", contract), ("RITHMIC", contract)], folders.Select(f => (f.Source, f.Contract)));
        Assert.Equal(1, bars[1].SettlementMarkers);
        // 21000.25, 21001, 20999.5 and 21000.5 points divided by 0.25 give 84001, 84004, 83998 and
        // 84002 ticks.
        Assert.Equal([new Bar(T, 84001, 84004, 83998, 84002, 12)], BarFile.Read(store.BarPath("RITHMIC", contract)));
        Assert.Equal([new Bar(T, 84000, 84000, 84000, 84000, 4)], BarFile.Read(store.BarPath("CQG", contract)));
        Assert.Empty(ticks.Errors);
        Assert.Equal(1, ticks.HoursWithDifferingVersions);
        var stored = TickFile.Read(store.TickPath("RITHMIC", contract, new DateOnly(2026, 1, 5)));
        // Both ticks come from the two-tick archive version. The first traded at its ask, 84002,
        // and is a buy; the second traded at its bid, 84001, and is a sell. Hour × 3,600,000
        // equals T, so the offsets add straight onto T.
        Assert.Equal([new Tick(T + 5, 84002, 1, 84001, 84002, 0, 0, Aggressor.Buy),
                      new Tick(T + 9, 84001, 3, 84001, 84002, 0, 0, Aggressor.Sell)], stored);
    }

    [Fact]
    public void Import_ErrorPaths_UnsupportedDamagedAndKnown()
    {
        using var files = new CacheFiles();
        var cache = new MwCache(files.Folder("cache"));
        var store = new DataStore(files.Folder("data"));
        var cqg = files.Folder("cache", "CQG", "MNQH26");
        long first = Week * MwBarFileReader.WeekMs;
        // Version 2 passed explicitly is not mapped, so this week is listed as unsupported rather
        // than as a damaged file.
        File.WriteAllBytes(Path.Combine(cqg, $"{Week}.bar_data1"), CacheFiles.Bars(first, 1, 2, [new MwBar(T, 1, 1, 1, 1, 1)]));
        // Cut to 40 bytes against the 52 a one-bar file needs; this is the error the known file
        // lists.
        File.WriteAllBytes(Path.Combine(cqg, $"{Week + 1}.bar_data1"),
            CacheFiles.Bars(first + MwBarFileReader.WeekMs, 1, new MwBar(first + MwBarFileReader.WeekMs, 1, 1, 1, 1, 1))[..40]);
        var rithmic = files.Folder("cache", "RITHMIC", "MNQH6");
        // Cut to 40 bytes against the 48 a one-tick hour needs; no known entry matches it, so it
        // stays new.
        File.WriteAllBytes(Path.Combine(rithmic, $"{Hour}.tick_data"),
            CacheFiles.Ticks(Hour * 3_600_000, (5, 1, 21000.5f, 21000.5f, 21000.25f))[..40]);
        var known = Path.Combine(files.Dir, "known.txt");
        // Lines starting with # are skipped. A known line gives kind, folder, file and message,
        // then the reason after the last bar character.
        File.WriteAllText(known, $"# confirmed\nbars CQG/MNQH26 | {Week + 1}.bar_data1: Bar file size 40 != 52 for 1 bars | cut off in the cache\n");

        var folders = cache.FindContracts("MNQ").ToList();
        var bars = folders.Select(f => Importer.ImportBars(f, Mnq, store)).ToList();
        var ticks = Importer.ImportTicks(folders.Single(f => f.Source == "RITHMIC"), Mnq, store);
        var (news, confirmed) = ImportProblems.Split(ImportProblems.Of(bars, [ticks], []), ImportProblems.ReadKnown(known));

        Assert.Equal([$"{Week}.bar_data1: bar file version 2 is not mapped"], bars[0].FilesUnsupported);
        // With both CQG week files rejected, no bar file is written for the contract.
        Assert.False(File.Exists(store.BarPath("CQG", folders[0].Contract)));
        Assert.Equal("cut off in the cache", Assert.Single(confirmed).Item2.Why);
        // The problem's place uses the contract name MNQH26 even though the tick folder is MNQH6.
        Assert.Equal([$"ticks MNQH26: {Hour}.tick_data: V96 size 40 != 48 for 1 ticks"], news.Select(p => $"{p.Where}: {p.Text}"));
    }

    [Fact]
    public void DailyFilesAndRollDates_AreRead()
    {
        using var files = new CacheFiles();
        var root = files.Folder("cache");
        long first = Week * MwBarFileReader.WeekMs;
        // A 1440-minute file with one bar at T − 15 hours, which is 00:00 UTC that Monday.
        var daily = CacheFiles.Bars(first, 1440, new MwBar(T - 15 * 60 * Min, 1, 2, 0.5f, 1.5f, 900));
        File.WriteAllText(Path.Combine(root, "roll_dates.json"),
            """{"MNQ": [{"expiring": "MNQZ25", "atMs": 1765800000000, "diffPoints": 212.5, "rule": "VOLUME 2 DAYS"}], "ES": []}""");

        Assert.Equal(900f, Assert.Single(MwBarFileReader.ReadDaily(daily, Week)).Volume);
        // Asking for another week than the one the file starts in throws.
        Assert.Throws<InvalidDataException>(() => MwBarFileReader.ReadDaily(daily, Week + 1));
        Assert.Equal(new MwRoll(new ContractSymbol("MNQ", 'Z', 2025), 1765800000000, 212.5, "VOLUME 2 DAYS"),
            Assert.Single(MwRollDates.Read(root, "MNQ")));
        // A root absent from the JSON gives an empty list rather than an exception.
        Assert.Empty(MwRollDates.Read(root, "GC"));
    }

    [Fact]
    public void BarsFromTicks_ContinuesStoredMinutes()
    {
        using var files = new CacheFiles();
        var store = new DataStore(files.Folder("data"));
        var contract = new ContractSymbol("MNQ", 'H', 2026);
        // The stored bars end at minute T, so any rebuild must start after it.
        BarFile.Write(store.BarPath("rithmic", contract), [new Bar(T, 100, 101, 99, 100, 5)]);
        // Builds a tick whose bid is one tick under its price and whose ask equals it.
        Tick At(long ms, int price, int size) => new(ms, price, size, price - 1, price, 1, 1, Aggressor.Buy);
        // The tick at T + 30 s falls in the stored minute and leaves that bar untouched. Ticks at
        // T + Min, +10 and +20 form open 101, high 101, low 98, close 99 and volume 2 + 3 + 1 = 6.
        // The lone tick at T + 2 Min is the last minute and is dropped.
        TickFile.Write(store.TickPath("rithmic", contract, new DateOnly(2026, 1, 5)),
            [At(T + 30_000, 100, 9), At(T + Min, 101, 2), At(T + Min + 10, 98, 3), At(T + Min + 20, 99, 1), At(T + 2 * Min, 99, 7)]);

        // The old bar file is copied under the given backup folder before rewriting; BackupPath
        // points at that copy.
        var result = BarsFromTicks.Fill("rithmic", contract, store, Path.Combine(files.Dir, "backup"), "test");

        Assert.Equal([new Bar(T, 100, 101, 99, 100, 5), new Bar(T + Min, 101, 101, 98, 99, 6)],
            BarFile.Read(store.BarPath("rithmic", contract)));
        Assert.Equal(T + 2 * Min, result.DroppedLast);
        Assert.True(File.Exists(result.BackupPath));
    }
}
