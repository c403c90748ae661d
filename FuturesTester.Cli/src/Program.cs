/*
 * Parses the command line, optionally redirects all console output to a log file, and sends
 * control to the handler for the chosen command, returning its exit code. The crypto commands and
 * `check` return before any instrument, cache or store is built. Every other command shares one
 * instrument, cache, data store and stopwatch. The `import` case runs inline under a per-root
 * lock: it imports bars and ticks, runs automatic correction, writes a report, and sorts problems
 * against a whitelist. Exit codes are 0 for success, 1 for new problems or a bad whitelist, 2 for
 * usage errors and 3 when the lock is busy.
 */
using FuturesTester.Cli;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;

// The culture is set for both the current thread and the default for new threads, so formatting
// such as `N0` and `F1` matches on every thread.
var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
System.Globalization.CultureInfo.CurrentUICulture = culture;
System.Globalization.CultureInfo.CurrentCulture = culture;
System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;

// Вывод в файл пишется в UTF-8; переменная — FUTURES_TESTER_LOG_FILE.
var logFile = Environment.GetEnvironmentVariable("FUTURES_TESTER_LOG_FILE");
// The pattern `{ Length: > 0 }` skips a null or empty variable. If all three attempts fail, output
// stays on the console.
if (logFile is { Length: > 0 }) {
    for (var attempt = 1; attempt <= 3; attempt++) {
        try {
            // `FileShare.ReadWrite | Delete` lets other processes keep using the file while it is
            // open. UTF-8 without a BOM means appended runs add no stray marker mid-file.
            // AutoFlush with a synchronized writer keeps lines from several threads whole and
            // visible at once.
            var log = TextWriter.Synchronized(new StreamWriter(new FileStream(
                    logFile, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete),
                new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            Console.SetOut(log);
            Console.SetError(log);
            Console.WriteLine($"=== crypto start {DateTime.Now:yyyy-MM-dd HH:mm:ss} (запущена сайтом)");
            break;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // The waits are 500, 1000 and 1500 ms; the last one runs even after the third failure.
            Thread.Sleep(500 * attempt);
        }
    }
}

Options opts;
// An `IndexOutOfRangeException` from parsing is reported with a fixed message about the last key
// having no value; the other exceptions print their own message.
try { opts = Options.Parse(args); } catch (Exception ex) when (
    ex is ArgumentException or FormatException or OverflowException or IndexOutOfRangeException) {
    Console.Error.WriteLine(ex is IndexOutOfRangeException ? "у последнего ключа нет значения" : ex.Message);
    return 2;
}
if (opts.Command == null) {
    Console.Error.WriteLine("Commands: import | report | stats | traps | rules | trap-trades | "
        + "news-import | optimize | account-check | discover | correct-bars | crypto-symbols | "
        + "crypto-import | crypto-queue | crypto-run   (options: --root MNQ --cache <dir> "
        + "--data <dir> --no-ticks)");
    return 2;
}

// These commands are dispatched before `Instrument.ByRoot` and the storage objects are created, so
// they run without them.
if (opts.Command == "check") {
    return CheckCommand.Run(opts);
}

if (opts.Command == "crypto-symbols") {
    return CryptoSymbolsCommand.Run(opts, args);
}
if (opts.Command == "crypto-import") {
    return CryptoImportCommand.Run(opts, args);
}
if (opts.Command == "crypto-queue") {
    return CryptoImportCommand.Queue(opts, args);
}
if (opts.Command == "crypto-run") {
    return CryptoImportCommand.RunAll(opts, args);
}

if (opts.Command == "crypto-test") {
    return CryptoTestCommand.Run(opts, args);
}

// The stopwatch starts here, so elapsed times printed later leave out parsing and log setup.
var instrument = Instrument.ByRoot(opts.Root);
var cache = new MwCache(opts.CacheRoot);
var store = new DataStore(opts.DataRoot);
var timer = System.Diagnostics.Stopwatch.StartNew();

switch (opts.Command) {
    case "import": {
        // Белый список — до замка и до диска.
        IReadOnlyList<KnownImportProblem> known;
        // A malformed whitelist ends the run with exit code 1 before anything is locked or
        // written.
        try { known = ImportProblems.ReadKnown(opts.KnownErrors); }
        catch (InvalidDataException ex) { Console.Error.WriteLine(ex.Message); return 1; }

        // Замок брать ДО первой записи, держать до конца — иначе «занят» никто не увидит.
        using var lockHandle = ImportLock.TryTake(opts.DataRoot, instrument.Root);
        // A null handle means another import of this root holds the lock. `using var` releases an
        // acquired lock when the case block exits, including on early returns.
        if (lockHandle is null) {
            Console.WriteLine($"Import of {instrument.Root} skipped: another import of it "
                + $"is running (lock {ImportLock.PathFor(opts.DataRoot, instrument.Root)}).");
            return 3;
        }

        var barResults = new List<BarImportResult>();
        var tickResults = new List<TickImportResult>();
        foreach (var folder in cache.FindContracts(instrument.Root)) {
            Console.Write($"{folder.Source}/{folder.Contract}: bars… ");
            var bars = Importer.ImportBars(folder, instrument, store);
            barResults.Add(bars);
            Console.Write($"{bars.BarsStored:N0}");
            // Ticks are imported only for RITHMIC folders, and only when `--no-ticks` is not
            // given.
            if (!opts.NoTicks && folder.Source == "RITHMIC") {
                Console.Write(", ticks… ");
                var ticks = Importer.ImportTicks(folder, instrument, store);
                tickResults.Add(ticks);
                Console.Write($"{ticks.DaysWritten} days written ({ticks.HoursAdded} hours added, "
                    + $"{ticks.HoursGrown} grown), {ticks.HoursKeptStored} hours kept from storage, "
                    + $"{ticks.Errors.Count} errors");
            }
            Console.WriteLine();
        }

        // Починка до отчёта.
        var outcomes = opts.NoAutoCorrect || opts.NoTicks
            ? Array.Empty<CorrectionOutcome>()
            : AutoCorrection.Run(barResults, instrument, store,
                CorrectBarsCommand.BackupDir(opts), known, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The report is written after correction so that it includes the outcomes. Outcomes are
        // empty when either `NoAutoCorrect` or `NoTicks` is set.
        var report = Reports.WriteImport(opts.ReportsRoot, instrument, barResults, tickResults, outcomes);

        Console.WriteLine($"Import done in {timer.Elapsed.TotalSeconds:F0} s. Report: {report}");
        foreach (var c in outcomes.Where(c => c.Corrected)) {
            Console.WriteLine($"Corrected by ticks (D-156): {c.Describe()}");
        }
        // Outcomes that were neither corrected nor failed are printed only as information. Failed
        // ones are turned into problems below.
        foreach (var c in outcomes.Where(c => !c.Corrected && c.Failed is null)) {
            Console.WriteLine($"Not corrected by ticks (D-156): {c.Describe()}");
        }

        var conflictDays = ImportProblems.Days(barResults, store);
        // Import problems and failed corrections are matched against the whitelist. Only the
        // unmatched ones count toward the exit code.
        var (newProblems, knownProblems) = ImportProblems.Split(
            [.. ImportProblems.Of(barResults, tickResults, conflictDays),
             .. outcomes.Where(c => c.Failed is not null)
                 .Select(c => new ImportProblem(c.Where, c.Failed!, false))],
            known);
        // Reshuffle days are printed as information and are not reported as problems.
        foreach (var (where, day) in conflictDays.Where(d => d.Day.IsReshuffle)) {
            Console.WriteLine($"Reshuffle, not an error (D-140): {where}: {day.Describe()}");
        }
        foreach (var (p, k) in knownProblems) {
            Console.WriteLine($"Known problem ({k.Why}): {p.Where}: {p.Text}");
        }
        foreach (var p in newProblems) {
            Console.WriteLine($"NEW PROBLEM: {p.Where}: {p.Text}");
        }

        // Only the three newest groups of stored bar files, keyed by contract, are
        // read. The last bar of each non-empty file gives a candidate, and the latest one wins. If
        // nothing is found, long.MinValue stands for "no minutes stored" and the summary line
        // below is skipped.
        var last = store.StoredBarFiles(instrument.Root)
            .GroupBy(f => f.Contract).OrderByDescending(g => g.Key).Take(3)
            .SelectMany(g => g)
            .Select(f => BarFile.Read(f.Path))
            .Where(b => b.Length > 0)
            .Select(b => b[^1].OpenTimeMs)
            .DefaultIfEmpty(long.MinValue)
            .Max();
        if (last != long.MinValue) {
            var end = DateTimeOffset.FromUnixTimeMilliseconds(last);
            // The time is shown in New York time, while the age in days is computed in UTC from
            // the same instant.
            var displayEnd = TimeZoneInfo.ConvertTimeFromUtc(end.UtcDateTime, TradingCalendar.NewYork);
            Console.WriteLine($"Last stored minute of {instrument.Root}: "
                + $"{displayEnd:yyyy-MM-dd HH:mm} New York, "
                + $"{(DateTime.UtcNow - end.UtcDateTime).TotalDays:F1} days ago.");
        }
        if (newProblems.Count > 0) {
            Console.WriteLine("Attention: new read errors or bar conflicts — see the report.");
        }
        // Known problems alone still give exit code 0.
        return newProblems.Count > 0 ? 1 : 0;
    }
    case "report": {
        var report = Reports.WriteData(opts.ReportsRoot, instrument, store, cache);
        Console.WriteLine($"Report done in {timer.Elapsed.TotalSeconds:F0} s: {report}");
        return 0;
    }
    case "stats":
        return StatsCommand.Run(opts, instrument, timer);
    case "series-snapshot":
        return SnapshotCommand.Run(opts);
    case "engine-snapshot":
        return EngineSnapshotCommand.Run(opts, instrument);
    case "check":
        return CheckCommand.Run(opts);
    case "conflicts":
        return ConflictsCommand.Run(opts, instrument);
    case "optimize":
        return OptimizeCommand.Run(opts, timer);
    case "account-check":
        return AccountCheckCommand.Run(opts, timer);
    case "discover":
        return DiscoverCommand.Run(opts, timer);
    case "news-surprise":
        // Three commands share this method and differ only in the two boolean flags: (false,
        // false) here, (false, true) for news-first-minute and (true, false) for
        // news-surprise-final.
        return NewsSurpriseCommand.Run(opts, timer, false, false);
    case "fomc":
        return FomcCommand.Run(opts, timer);
    case "news-first-minute":
        return NewsSurpriseCommand.Run(opts, timer, false, true);
    case "news-surprise-final":
        return NewsSurpriseCommand.Run(opts, timer, true, false);
    case "news-trend":
        return NewsTrendCommand.Run(opts, timer);
    case "news-import":
        return NewsImportCommand.Run(opts, timer);
    case "trap-trades":
        return TrapTradesCommand.Run(opts, instrument);
    case "rules":
        return RulesCommand.Run(opts, timer);
    case "traps":
        return TrapsCommand.Run(opts, instrument, timer);
    case "correct-bars":
        return CorrectBarsCommand.Run(opts, instrument, cache, store);
    case "bars-from-ticks":
        return BarsFromTicksCommand.Run(opts, instrument, store);
    // An unknown command returns 2, the same code as a parse error or a missing command.
    default:
        Console.Error.WriteLine($"Unknown command '{opts.Command}'");
        return 2;
}
