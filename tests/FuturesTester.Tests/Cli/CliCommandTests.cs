/*
 * Each test builds a fresh CliInputs world, runs the built console program on it as a child
 * process, and checks the exit code, the printed text and the report files written. The codes
 * these tests expect are 0 for success, 1 when a problem is found (a conflicting cache minute, a
 * red check), 2 for usage errors and 3 while the import lock is held.
 */
using FuturesTester.Data.Import;
using FuturesTester.Data.Storage;

namespace FuturesTester.Tests.Cli;

/// <summary>The store and cache commands, run by the built program on the inputs each test makes.</summary>
public class CliStoreCommandTests
{
    [Fact]
    public void Import_CacheAsStored_ExitsZeroWithReport()
    {
        using var w = new CliInputs();
        // Rewriting the cache without the changed minute makes it equal to the store, so import
        // finds no conflict and exits 0.
        w.WriteCache(changed: false);
        var (code, output) = w.Run(w.Args("import"));
        Assert.Equal(0, code);
        Assert.Contains("CQG/MNQH20: bars…", output);
        Assert.True(File.Exists(Path.Combine(w.Reports, "import-MNQ.md")));
    }

    [Fact]
    public void Import_ChangedMinute_IsNewProblem_ExitsOne()
    {
        using var w = new CliInputs();
        // The constructor's cache has one minute with a close a tick higher and 5 more contracts,
        // so import reports one conflicting minute on the last stored day.
        var (code, output) = w.Run(w.Args("import"));
        Assert.Equal(1, code);
        Assert.Contains("NEW PROBLEM: bars CQG/MNQH20: 2020-01-31: 1 conflicting minutes", output);
    }

    [Fact]
    public void Import_LockTaken_ExitsThree()
    {
        using var w = new CliInputs();
        // The lock is held by this test process until the using ends, so the child import finds it
        // taken.
        using var held = ImportLock.TryTake(w.Data, "MNQ");
        Assert.NotNull(held);
        var (code, output) = w.Run(w.Args("import"));
        Assert.Equal(3, code);
        Assert.Contains("another import of it is running", output);
    }

    [Theory]
    [InlineData("Commands:", "--root", "MNQ")]
    [InlineData("у последнего ключа нет значения", "stats", "--root")]
    [InlineData("Unknown command 'nosuch'", "nosuch", "--root", "MNQ")]
    public void UsageErrors_ExitTwo(string message, params string[] args)
    {
        using var w = new CliInputs();
        // Args is not used here, so each row's arguments reach the program as written; the second
        // row ends on a key with no value.
        var (code, output) = w.Run(["--data", w.Data, "--reports", w.Reports, .. args]);
        Assert.Equal(2, code);
        Assert.Contains(message, output);
    }

    [Fact]
    public void Report_WritesDataReport()
    {
        using var w = new CliInputs();
        Assert.Equal(0, w.Run(w.Args("report")).Code);
        Assert.Contains("MNQH20", File.ReadAllText(Path.Combine(w.Reports, "data-MNQ.md")));
    }

    [Fact]
    public void Check_ShortHistory_IsRed_ExitsOne()
    {
        using var w = new CliInputs();
        var (code, output) = w.Run(w.Args("check"));
        Assert.Equal(1, code);
        Assert.Contains("MNQ: красный", output);
        Assert.True(File.Exists(Path.Combine(w.Reports, "check-MNQ.md")));
    }

    [Fact]
    public void Conflicts_ListsTheChangedMinute()
    {
        using var w = new CliInputs();
        // The conflict report gives the cache volume as the difference, matching the 5 contracts
        // WriteCache adds to that minute.
        var (code, output) = w.Run(w.Args("conflicts"));
        Assert.Equal(0, code);
        Assert.Contains("CQG/MNQH20: 1 conflicts", output);
        Assert.Contains("**нет**: объём кэша другой", File.ReadAllText(Path.Combine(w.Reports, "conflicts-MNQ.md")));
    }

    [Fact]
    public void CorrectBars_ReplacesTheChangedMinute()
    {
        using var w = new CliInputs();
        // Of the 60 cached minutes, 59 equal the store and one differs, so one is replaced; the
        // import that follows exits 0.
        var (code, output) = w.Run(w.Args("correct-bars", "--contract", "MNQH20", "--source", "cqg", "--reason", "test"));
        Assert.Equal(0, code);
        Assert.Contains("replaced 1, identical 59", output);
        Assert.Equal(0, w.Run(w.Args("import")).Code);
    }

    [Fact]
    public void BarsFromTicks_AddsTheMinutesOfTheTicks()
    {
        using var w = new CliInputs();
        var path = new DataStore(w.Data).BarPath("cqg", CliInputs.Mnqh20);
        // The bar count is read before and after the command, so the added minutes are checked in
        // the file itself.
        int before = BarFile.Read(path).Length;
        var (code, output) = w.Run(w.Args("bars-from-ticks", "--contract", "MNQH20", "--source", "cqg", "--reason", "test"));
        Assert.Equal(0, code);
        Assert.Contains("added 9 minutes", output);
        Assert.Equal(before + 9, BarFile.Read(path).Length);
    }

    [Fact]
    public void SeriesSnapshot_OneLinePerDay()
    {
        using var w = new CliInputs();
        Assert.Equal(0, w.Run(w.Args("series-snapshot")).Code);
        var lines = File.ReadAllLines(Path.Combine(w.Reports, "series-MNQ.txt"));
        // Args gives --from 2020-01-02 and --to 2020-01-31, and 22 lines dated in January 2020 are
        // expected.
        Assert.Equal(22, lines.Count(l => l.StartsWith("2020-01-")));
    }
}
