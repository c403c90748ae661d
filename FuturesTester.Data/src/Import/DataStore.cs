using FuturesTester.Data.Instruments;

namespace FuturesTester.Data.Import;

/// <summary>Paths and contract discovery for the local data store.</summary>
public sealed class DataStore(string root)
{
    public string Root { get; } = root;

    /// <summary>
    /// Whether a contract's bars are split into shards: they are not, one bar file per contract (the paths
    /// below), so the futures series starts where the CME calendars are verified.
    /// </summary>
    public static bool Sharded => false;

    /// <summary>Bar file for one contract: root/bars/{source}/{root}/{contract}.m1.</summary>
    public string BarPath(string source, ContractSymbol c) =>
        Path.Combine(Root, "bars", source.ToLowerInvariant(), c.Root, $"{c}.m1");

    /// <summary>Tick file for one contract and trading day: root/ticks/{source}/{root}/{contract}/yyyy-MM-dd.t1.gz.</summary>
    public string TickPath(string source, ContractSymbol c, DateOnly tradingDate) =>
        Path.Combine(Root, "ticks", source.ToLowerInvariant(), c.Root, c.ToString(),
            $"{tradingDate:yyyy-MM-dd}.t1.gz");

    /// <summary>Every stored bar file parsable as a contract of <paramref name="instrumentRoot" />.</summary>
    public IEnumerable<(string Source, ContractSymbol Contract, string Path)> StoredBarFiles(
        string instrumentRoot)
    {
        // When there is no bars directory the enumeration is empty rather than throwing.
        var barsDir = Path.Combine(Root, "bars");
        if (!Directory.Exists(barsDir))
        {
            yield break;
        }

        // Ordinal ordering gives the same order on every file system.
        foreach (var sourceDir in Directory.EnumerateDirectories(barsDir).Order(StringComparer.Ordinal))
        {
            var dir = Path.Combine(sourceDir, instrumentRoot);
            if (!Directory.Exists(dir))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(dir, "*.m1").Order(StringComparer.Ordinal))
            {
                // Files whose names do not parse as a contract of this root are skipped silently.
                if (ContractSymbol.TryParseCqg(Path.GetFileNameWithoutExtension(file),
                        instrumentRoot, out var contract))
                {
                    // The source is the directory name exactly as it is stored; BarPath lowercases
                    // the source when it builds a path.
                    yield return (Path.GetFileName(sourceDir), contract, file);
                }
            }
        }
    }
}
