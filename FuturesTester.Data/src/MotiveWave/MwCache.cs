using System.IO.Compression;
using FuturesTester.Data.Instruments;

namespace FuturesTester.Data.MotiveWave;

/// <summary>
/// MotiveWave's cache folder, read only. Under the root one folder per feed (<c>RITHMIC</c>, <c>CQG</c>, ...),
/// under it one folder per contract named after it: <c>ESU26</c> for CQG and other feeds, <c>MESM6</c> or
/// <c>MESM6.2015-01-02</c> for RITHMIC. A contract folder holds the weekly minute files
/// <c>{week}.bar_data1</c>, the daily files <c>{week}.bar_data1440</c>, tick files <c>{hour}.tick_data</c>
/// (hour = whole UTC hours from the UNIX epoch) and zip archives of tick files. Nothing is read when the
/// cache is constructed.
/// </summary>
public sealed class MwCache(string root)
{
    public const string MinuteFilePattern = "*.bar_data1";
    public const string TickFileExtension = ".tick_data";
    private const long HourMs = 3_600_000;

    /// <summary>The MotiveWave data folder in the user's profile.</summary>
    public static string DefaultRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MotiveWave", "cache");

    public string Root { get; } = root;

    /// <summary>
    /// Every contract folder of <paramref name="instrumentRoot"/> in every feed, by feed then contract. A
    /// RITHMIC folder name has a one digit year, resolved against the earliest data in the folder (its
    /// file names, else the date after the dot); a folder with neither is skipped.
    /// </summary>
    public IEnumerable<MwContractFolder> FindContracts(string instrumentRoot)
    {
        if (!Directory.Exists(Root)) yield break;
        foreach (var feedDir in Directory.EnumerateDirectories(Root).Order(StringComparer.Ordinal))
        {
            string feed = Path.GetFileName(feedDir);
            var found = new List<MwContractFolder>();
            foreach (var dir in Directory.EnumerateDirectories(feedDir))
            {
                string name = Path.GetFileName(dir);
                ContractSymbol contract;
                if (feed == "RITHMIC")
                {
                    // The name is checked before the folder's files are listed for its year.
                    if (!ContractSymbol.TryParseRithmic(name, instrumentRoot, 2000, out _)
                        || EarliestYear(dir, name) is not { } year
                        || !ContractSymbol.TryParseRithmic(name, instrumentRoot, year, out contract))
                        continue;
                }
                else if (!ContractSymbol.TryParseCqg(name, instrumentRoot, out contract))
                {
                    continue;
                }
                found.Add(new MwContractFolder(feed, contract, dir));
            }
            foreach (var f in found.OrderBy(f => f.Contract).ThenBy(f => f.Path, StringComparer.Ordinal))
                yield return f;
        }
    }

    /// <summary>The weekly minute files of a folder with the UTC ms their week starts at, in time order.</summary>
    public static IEnumerable<(long FirstMs, string File)> BarFiles(MwContractFolder folder) =>
        Directory.EnumerateFiles(folder.Path, MinuteFilePattern)
            .Select(f => (Number: NumberOf(Path.GetFileName(f)), File: f))
            .Where(x => x.Number is not null)
            .Select(x => (x.Number!.Value * MwBarFileReader.WeekMs, x.File))
            .OrderBy(x => x.Item1);

    /// <summary>
    /// Every tick hour of a folder, loose and inside its zip archives, grouped by hour in time order.
    /// Tick file names that are not an hour number and archives that cannot be opened go to the errors.
    /// </summary>
    public static MwTickScan ScanTickHours(MwContractFolder folder)
    {
        var versions = new SortedDictionary<long, List<MwTickVersion>>();
        var errors = new List<string>();
        void Add(string name, MwTickVersion version)
        {
            if (NumberOf(name) is not { } hour)
            {
                errors.Add($"{version.Describe()}: the name is not an hour");
                return;
            }
            if (!versions.TryGetValue(hour * HourMs, out var list)) versions[hour * HourMs] = list = [];
            list.Add(version);
        }

        foreach (var file in Directory.EnumerateFiles(folder.Path, "*" + TickFileExtension).Order(StringComparer.Ordinal))
            Add(Path.GetFileName(file), new MwTickVersion(file, null));
        foreach (var archive in Directory.EnumerateFiles(folder.Path, "*.zip").Order(StringComparer.Ordinal))
        {
            List<string> names;
            try
            {
                using var zip = ZipFile.OpenRead(archive);
                names = zip.Entries.Where(e => e.Name.EndsWith(TickFileExtension, StringComparison.Ordinal))
                    .Select(e => e.FullName).Order(StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                errors.Add($"{Path.GetFileName(archive)}: {ex.Message}");
                continue;
            }
            foreach (var entry in names)
                Add(Path.GetFileName(entry), new MwTickVersion(archive, entry));
        }
        return new MwTickScan([.. versions.Select(kv => new MwTickHourVersions(kv.Key, kv.Value))], errors);
    }

    // The number a cache file name starts with, up to the first dot.
    private static long? NumberOf(string fileName) =>
        long.TryParse(fileName.Split('.')[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long n) ? n : null;

    // The year of the earliest minute file or tick file of the folder, else of the date after the dot.
    private static int? EarliestYear(string dir, string name)
    {
        var times = Directory.EnumerateFiles(dir, MinuteFilePattern)
            .Select(f => NumberOf(Path.GetFileName(f)) * MwBarFileReader.WeekMs)
            .Concat(Directory.EnumerateFiles(dir, "*" + TickFileExtension)
                .Select(f => NumberOf(Path.GetFileName(f)) * HourMs))
            .Where(t => t is not null).Select(t => t!.Value).ToList();
        if (times.Count > 0) return DateTimeOffset.FromUnixTimeMilliseconds(times.Min()).UtcDateTime.Year;
        int dot = name.IndexOf('.');
        return dot >= 0 && DateOnly.TryParseExact(name[(dot + 1)..], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d.Year : null;
    }
}
