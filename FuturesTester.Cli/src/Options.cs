using FuturesTester.Data.MotiveWave;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Cli;

/// <summary>Command-line options. The command is the first bare word; options are <c>--name value</c> pairs, so any order can be typed.</summary>
internal sealed record Options(string Command, string Root, string CacheRoot, string DataRoot, string ReportsRoot, bool NoTicks,
    DateOnly From, DateOnly To, string? Forward, int Simulations, bool StrictDll,
    string? Contract, string? Source, string? Reason, string? BackupRoot, string? Strategy = null, IReadOnlyList<string>? Sets = null,
    IReadOnlyList<string>? Varies = null, int MinTrades = 30, int? Cores = null, string? KnownErrors = null, bool CloserToTicks = false, bool NoAutoCorrect = false)
{
    /// <summary>
    /// Parses the arguments and takes the folder for input and output from the working directory.
    /// <c>--from/--to</c> default to the calendar's range: one pass from the split table's first day through the last day the existing calendars
    /// reach — the span the walk-forward phase reports on.
    /// </summary>
    /// <exception cref="ArgumentException">gone and superseded options (<c>--final-check</c>, <c>--reopen-reason</c>) are rejected loudly rather than silently mis-executed.</exception>
    public static Options Parse(string[] args)
    {
        string? command = null, dataRoot = null, reportsRoot = null, contract = null, source = null, reason = null, backupRoot = null, strategy = null, knownErrors = null;
        string root = "MNQ", cacheRoot = MwCache.DefaultRoot, forward = null!;
        var noTicks = false;
        var closerToTicks = false;
        var noAutoCorrect = false;
        var strictDll = false;
        var from = new DateOnly(2020, 1, 2);            // the calendars' first day; anchors every January
        DateOnly to = SessionCalendar.LastCoveredDate;  // end of the fixture calendars
        var simulations = 1000;
        int? cores = null;
        var sets = new List<string>();
        var varies = new List<string>();
        var minTrades = 30;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Each valued option reads the next argument with ++i, so a trailing option with
                // no value throws IndexOutOfRangeException.
                case "--root": root = args[++i]; break;
                case "--cache": cacheRoot = args[++i]; break;
                case "--data": dataRoot = args[++i]; break;
                case "--no-ticks": noTicks = true; break;
                case "--closer-to-ticks": closerToTicks = true; break;
                case "--no-auto-correct": noAutoCorrect = true; break;
                case "--reports": reportsRoot = args[++i]; break;
                case "--known": knownErrors = args[++i]; break;
                // Dates must be exact yyyy-MM-dd; any other shape throws FormatException, so an
                // invalid date stops the run.
                case "--from": from = DateOnly.ParseExact(args[++i], "yyyy-MM-dd"); break;
                case "--to": to = DateOnly.ParseExact(args[++i], "yyyy-MM-dd"); break;
                case "--forward": forward = args[++i]; break;   // the forward window: 1/3 (default), 1/2, or a date
                // Checked before parsing continues, so a retired option fails the whole parse even
                // if other options come after it.
                case "--final-check" or "--reopen-reason":
                    throw new ArgumentException($"{args[i]} is gone: the held-out period was replaced by --forward 1/3 (or 1/2, a date), D-052");
                // int.Parse throws on non-numeric text and does not check the range, so zero or a
                // negative count passes through.
                case "--sims": simulations = int.Parse(args[++i]); break;
                case "--strict-dll": strictDll = true; break;
                case "--contract": contract = args[++i]; break;  // the contract whose stored minutes to correct or fill, e.g. MNQZ26 — never inferred
                case "--source": source = args[++i]; break;      // the data feed the contract's files come from, e.g. rithmic | cqg
                case "--reason": reason = args[++i]; break;
                case "--backup": backupRoot = args[++i]; break;
                case "--strategy": strategy = args[++i]; break;
                // Repeatable: every --set or --vary is kept in order, and an empty list means none
                // were given.
                case "--set": sets.Add(args[++i]); break;        // a parameter value for the priors report, e.g. --set bothSides=false
                case "--vary": varies.Add(args[++i]); break;     // sensitivity: a parameterization axis to sweep, e.g. --vary targetK=1,2,3
                case "--min-trades": minTrades = int.Parse(args[++i]); break;
                case "--cores": cores = int.Parse(args[++i]); break;  // 0 or 1 = serial (the deterministic reference)
                // Only the first bare word becomes the command; later bare words are skipped
                // without error, so a mistyped option name is ignored rather than reported.
                default: command ??= args[i]; break;
            }
        }

        // The solution folder is searched for only when --data or --reports is missing, so passing
        // both works outside the project.
        if (dataRoot is null || reportsRoot is null)
        {
            var projectRoot = FindProjectRoot();
            // ??= keeps any folder passed explicitly and fills only the missing one.
            dataRoot ??= Path.Combine(projectRoot, "data");
            reportsRoot ??= Path.Combine(projectRoot, "reports");
        }

        // forward stays null when --forward is not given, and command stays null when no bare word
        // is given; the null-forgiving operators only silence the compiler.
        return new Options(command!, root, cacheRoot, dataRoot, reportsRoot, noTicks, from, to, forward!, simulations, strictDll, contract, source, reason, backupRoot, strategy, sets, varies, minTrades, cores, knownErrors, closerToTicks, noAutoCorrect);
    }

    /// <summary>Walks up from the working directory to the folder that holds the solution file, so the tool works from any subfolder.</summary>
    private static string FindProjectRoot()
    {
        // The search ends after the filesystem root, whose Parent is null, and then throws.
        for (var directory = new DirectoryInfo(Environment.CurrentDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "FuturesTester.sln")))
            {
                return directory.FullName;
            }
        }

        throw new InvalidOperationException("Run from inside the Futures Tester folder (FuturesTester.sln not found) or pass --data and --reports");
    }
}
