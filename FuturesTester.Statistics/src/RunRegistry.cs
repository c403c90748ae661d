using System.Globalization;
using FuturesTester.Data.Instruments;
using Microsoft.Data.Sqlite;

namespace FuturesTester.Statistics;

/// <summary>The append-only research record. Three permissions only: read, append,
/// add a view. No update, no delete.</summary>
public sealed record RunRecord(
    string Strategy,
    IReadOnlyDictionary<string, string> Parameters,
    DateOnly From, DateOnly To,
    bool Forward,
    int Trades,
    decimal NetDollars,
    decimal ExpectancyR,
    string CodeVersion,
    // Shown on the holdout without being claimed as a forward verdict: an option
    // re-drawn is not the declared holdout, but leaving the date untracked
    // would still let every looked-but-undeclared day stay open.
    bool Shown = false);

public sealed class RunRegistry
{
    private readonly string _connection;

    public RunRegistry(string databasePath)
    {
        // The directory holding the database is created up front, because SQLite will create the
        // file but not missing folders.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        _connection = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        using var db = Open();
        Execute(db, """
            CREATE TABLE IF NOT EXISTS runs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                created_utc TEXT NOT NULL,
                strategy TEXT NOT NULL,
                parameters TEXT NOT NULL,
                parameters_hash TEXT NOT NULL,
                from_date TEXT NOT NULL,
                to_date TEXT NOT NULL,
                final_check INTEGER NOT NULL,
                touches_holdout INTEGER NOT NULL,
                trades INTEGER NOT NULL,
                net_dollars TEXT NOT NULL,
                expectancy_r TEXT NOT NULL,
                code_version TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS holdout_openings (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                opened_utc TEXT NOT NULL,
                strategy TEXT NOT NULL,
                parameters TEXT NOT NULL,
                parameters_hash TEXT NOT NULL,
                from_date TEXT NOT NULL,
                to_date TEXT NOT NULL,
                reopen_reason TEXT)
            """);
        // Added after the first runs were already logged: SQLite takes this
        // in place. Defaulting to 0 leaves every earlier record unshown.
        using var has = db.CreateCommand();
        // This checks whether the shown column exists, so the ALTER below runs once per database
        // and a second add cannot fail.
        has.CommandText = "SELECT COUNT(*) FROM pragma_table_info('runs') WHERE name = 'shown'";
        if (Convert.ToInt32(has.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            Execute(db, "ALTER TABLE runs ADD COLUMN shown INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>The registry shared by every path to one data root (one count
    /// per strategy, wherever it is run). It lives beside the data root as runs.db
    /// — otherwise two roots would show two different counts.</summary>
    public static string DefaultPath(string dataRoot)
    {
        // Trailing-separator trim + symlink resolve: a symlinked data root lands
        // beside the directory it resolves to, and a trailing separator can no
        // longer yield an empty name.
        var root = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot)));
        // If the root is not a link, its own full path is used. The registry file sits in the
        // root's parent directory.
        return Path.Combine(Path.GetDirectoryName(root.ResolveLinkTarget(true)?.FullName ?? root.FullName)!, "runs.db");
    }

    public long Record(RunRecord run)
    {
        // The same canonical text is both stored and hashed. Two parameter dictionaries with equal
        // entries in a different order therefore count as one variant.
        var canonical = Canonical(run.Parameters);
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            INSERT INTO runs (created_utc, strategy, parameters, parameters_hash, from_date, to_date,
                final_check, touches_holdout, trades, net_dollars, expectancy_r, code_version, shown)
            VALUES ($created, $strategy, $parameters, $hash, $from, $to, $final, $holdout,
                $trades, $net, $expectancy, $code, $shown);
            SELECT last_insert_rowid();
            """;
        // The round-trip "O" format is used so that Spans can parse the timestamp back with
        // RoundtripKind and get the same UTC instant.
        command.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$strategy", run.Strategy);
        command.Parameters.AddWithValue("$parameters", canonical);
        command.Parameters.AddWithValue("$hash", Hash(canonical));
        // Dates are stored as invariant yyyy-MM-dd text, which Spans parses back with the exact
        // same format.
        command.Parameters.AddWithValue("$from", run.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$to", run.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$final", run.Forward ? 1 : 0);
        // Nothing here ever writes anything but 0 to touches_holdout.
        command.Parameters.AddWithValue("$holdout", 0);
        command.Parameters.AddWithValue("$trades", run.Trades);
        // Decimals are stored as invariant text rather than REAL, so the stored value keeps its
        // exact digits.
        command.Parameters.AddWithValue("$net", run.NetDollars.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$expectancy", run.ExpectancyR.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$code", run.CodeVersion);
        // A forward view is always stored as shown. That way Viewed's "final_check = 1 OR shown =
        // 1" and Tried's "final_check = 0 AND shown = 0" split every row exactly once.
        command.Parameters.AddWithValue("$shown", run.Shown || run.Forward ? 1 : 0);
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// A variant is a distinct parameter hash, so rerunning identical parameters does not raise the
    /// count.
    /// </summary>
    public int VariantCount(string strategy) =>
        Count("SELECT COUNT(DISTINCT parameters_hash) FROM runs WHERE strategy = $strategy", strategy);

    public int RunCount(string strategy) =>
        Count("SELECT COUNT(*) FROM runs WHERE strategy = $strategy", strategy);

    public int ForwardViews(string strategy) =>
        Count("SELECT COUNT(*) FROM runs WHERE strategy = $strategy AND final_check = 1", strategy);

    /// <summary>Declared forward views, or anything shown on the holdout before the
    /// gate existed: every date past either is a day the holdout has been LOOKED at,
    /// whatever the invocation called itself.</summary>
    public IReadOnlyList<(DateOnly From, DateOnly To, DateTime At, string Roots)> Viewed(
        string strategy, string root, DateTime beforeUtc, string? exceptCode = null) =>
        Spans(strategy, root, beforeUtc, "final_check = 1 OR shown = 1", exceptCode);

    /// <summary>History passes possibly CHOSEN AGAINST THE CLOCK: registry runs, never
    /// holdout views. Used for the warn-only cross-variant appeal advisory.</summary>
    public IReadOnlyList<(DateOnly From, DateOnly To, DateTime At, string Roots)> Tried(
        string strategy, string root, DateTime beforeUtc, string? exceptCode = null) =>
        Spans(strategy, root, beforeUtc, "final_check = 0 AND shown = 0", exceptCode);

    private IReadOnlyList<(DateOnly From, DateOnly To, DateTime At, string Roots)> Spans(
        string strategy, string root, DateTime beforeUtc, string which, string? exceptCode)
    {
        var all = new List<(DateOnly From, DateOnly To, DateTime At, string Roots)>();
        using (var db = Open())
        {
            using var command = db.CreateCommand();
            // The market comes from the root= entry in the logged parameters, so runs
            // recorded under any alias of the same market are matched alike.
            command.CommandText = "SELECT parameters, from_date, to_date, created_utc FROM runs WHERE strategy = $strategy AND ("
                + which + ")" + (exceptCode == null ? "" : " AND code_version <> $code");
            command.Parameters.AddWithValue("$strategy", strategy);
            if (exceptCode != null) command.Parameters.AddWithValue("$code", exceptCode);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var at = DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
                // Runs logged at or after the cutoff are dropped. Both sides are compared in UTC,
                // so a local beforeUtc still compares correctly.
                if (at >= beforeUtc.ToUniversalTime()) continue;
                // A run whose logged parameters carry no root= entry counts as MNQ. Everything
                // after the five-character "root=" prefix is the market name.
                var loggedRoot = reader.GetString(0).Split('\n').FirstOrDefault(l => l.StartsWith("root=", StringComparison.Ordinal))?[5..] ?? "MNQ";
                if (!Instrument.SameMarket(loggedRoot, root)) continue;
                all.Add((DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    DateOnly.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture), at, loggedRoot));
            }
        }

        // Merge overlapping/adjacent spans into non-overlapping segments with a merged
        // label, so each day is reported at most once.
        var merged = new List<(DateOnly From, DateOnly To, DateTime At, SortedSet<string> Labels)>();
        foreach (var span in all.OrderBy(r => r.From))
        {
            // Spans come in sorted by From, so only the last segment can absorb the next one. A
            // span starting the day after that segment ends is adjacent and merges too. For
            // example, Jan 1–10 followed by Jan 11–20 yields one segment, Jan 1–20.
            if (merged.Count > 0 && span.From <= merged[^1].To.AddDays(1))
            {
                merged[^1].Labels.Add(span.Roots);
                // The segment keeps the later end and the earliest timestamp, so At is the first
                // time any day in the merged span was logged.
                merged[^1] = (merged[^1].From, span.To > merged[^1].To ? span.To : merged[^1].To,
                    span.At < merged[^1].At ? span.At : merged[^1].At, merged[^1].Labels);
            }
            else
            {
                merged.Add((span.From, span.To, span.At, new SortedSet<string>(StringComparer.Ordinal) { span.Roots }));
            }
        }
        // Merged labels are joined in ordinal order, for example "A, B", so the same set of
        // roots always renders the same way.
        return merged.Select(m => (m.From, m.To, m.At, string.Join(", ", m.Labels))).ToList();
    }

    private int Count(string sql, string strategy)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$strategy", strategy);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Canonical parameter form: sorted keys, stable rendering.</summary>
    public static string Canonical(IReadOnlyDictionary<string, string> parameters) =>
        string.Join('\n', parameters.OrderBy(static x => x.Key, StringComparer.Ordinal)
            .Select(static x => $"{x.Key}={x.Value}"));

    private static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    private SqliteConnection Open()
    {
        var db = new SqliteConnection(_connection);
        db.Open();
        return db;
    }

    private static void Execute(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
