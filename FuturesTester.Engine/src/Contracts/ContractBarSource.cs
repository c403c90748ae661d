/*
 * Loads every contract's stored minute bars for a root into one time-sorted array per contract.
 * Each file is validated, and earlier files take precedence where their time ranges overlap later
 * ones.
 */
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Contracts;

public static class ContractBarSource
{
    // Merges every stored file of a contract. Files are read with the rithmic
    // source first; a later file contributes only minutes outside the ranges
    // already covered by earlier files.
    public static IReadOnlyDictionary<ContractSymbol, Bar[]> Load(DataStore store, string root)
    {
        var result = new Dictionary<ContractSymbol, Bar[]>();
        foreach (var files in store.StoredBarFiles(root).GroupBy(file => file.Contract))
        {
            var bars = new SortedDictionary<long, Bar>();
            var covered = new List<(long Start, long End)>();
            // This ordering puts rithmic files first and the rest by ordinal source name, which
            // fixes precedence.
            foreach (var file in files.OrderBy(f => f.Source != "rithmic").ThenBy(f => f.Source, StringComparer.Ordinal))
            {
                long previous = long.MinValue;
                long segmentStart = long.MinValue;
                var readBars = BarFile.Read(file.Path);
                for (var i = 0; i < readBars.Length; i++)
                {
                    var b = readBars[i];
                    // Each bar must be consistent, have positive volume, start on a minute
                    // boundary and come strictly after the previous bar in its file; otherwise
                    // loading throws.
                    if (!b.IsConsistent || b.Volume <= 0 || b.OpenTimeMs % SessionCalendar.MinuteMs != 0 || b.OpenTimeMs <= previous)
                        throw new InvalidDataException($"{file.Path}: invalid minute at {b.OpenTimeMs}");
                    if (segmentStart == long.MinValue) segmentStart = b.OpenTimeMs;
                    previous = b.OpenTimeMs;
                    // An earlier file's range spans its first to last bar, gaps included, so a
                    // later file cannot fill holes inside it; this also keeps the keys passed to
                    // Add unique.
                    if (!covered.Any(s => b.OpenTimeMs >= s.Start && b.OpenTimeMs <= s.End))
                        bars.Add(b.OpenTimeMs, b);
                }
                // An empty file adds no range.
                if (segmentStart != long.MinValue) covered.Add((segmentStart, previous));
            }
            result.Add(files.Key, bars.Values.ToArray());
        }
        return result;
    }
}
