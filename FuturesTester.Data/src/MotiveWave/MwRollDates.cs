using System.Text.Json;
using FuturesTester.Data.Instruments;

namespace FuturesTester.Data.MotiveWave;

/// <summary>
/// One roll as MotiveWave recorded it: the contract rolled out of, the moment in UTC ms, the price
/// difference new minus old in points, and the text of the roll rule.
/// </summary>
public sealed record MwRoll(ContractSymbol Expiring, long AtMs, double DiffPoints, string Rule);

/// <summary>
/// Reads <c>roll_dates.json</c> at the cache root: an object keyed by instrument root, each an array of
/// <c>{"expiring": "ESU26", "atMs": 1789…, "diffPoints": 12.25, "rule": "…"}</c>.
/// </summary>
public static class MwRollDates
{
    public const string FileName = "roll_dates.json";

    /// <summary>The rolls of <paramref name="root"/> in time order; empty when the file or the root is not there.</summary>
    /// <exception cref="InvalidDataException">An entry lacks a field or names no contract of the root.</exception>
    public static IReadOnlyList<MwRoll> Read(string cacheRoot, string root)
    {
        string path = Path.Combine(cacheRoot, FileName);
        if (!File.Exists(path)) return [];
        using var doc = JsonDocument.Parse(Storage.AtomicFile.ReadAllText(path));
        if (!doc.RootElement.TryGetProperty(root, out var list)) return [];

        var rolls = new List<MwRoll>();
        foreach (var e in list.EnumerateArray())
        {
            try
            {
                string name = e.GetProperty("expiring").GetString() ?? "";
                if (!ContractSymbol.TryParseCqg(name, root, out var expiring))
                    throw new InvalidDataException($"{FileName}: {name} is not a contract of {root}");
                rolls.Add(new MwRoll(expiring, e.GetProperty("atMs").GetInt64(),
                    e.GetProperty("diffPoints").GetDouble(), e.GetProperty("rule").GetString() ?? ""));
            }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new InvalidDataException($"{FileName}: {root} entry {e}: {ex.Message}");
            }
        }
        return [.. rolls.OrderBy(r => r.AtMs)];
    }
}
