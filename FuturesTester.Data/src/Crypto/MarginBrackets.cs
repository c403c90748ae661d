using System.Text.Json;

namespace FuturesTester.Data.Crypto;

/// <summary>A tier of the instrument margin table: from NotionalFloor up to NotionalCap the given MaintenanceRate and MaxLeverage apply.</summary>
public readonly record struct MarginTier(
    decimal NotionalFloor,
    decimal NotionalCap,
    decimal MaintenanceRate,
    decimal MaintenanceAmount,
    int MaxLeverage);

/// <summary>The margin tiers of one instrument with the day on which the snapshot holding them was kept.</summary>
public sealed record CoinBrackets(
    string Symbol,
    IReadOnlyList<MarginTier> Tiers,
    DateTime RulesUpdatedUtc,
    DateOnly KeptOn);

/// <summary>
/// Snapshots are stored one file per day, and readers always take the newest day that parses and
/// holds the requested symbol.
/// </summary>
public static class MarginBrackets
{
    /// <summary>The address at which the venue gives the margin tiers of all instruments at once.</summary>
    public const string Url = "https://www.binance.com/bapi/futures/v1/friendly/future/common/brackets";

    /// <summary>How many instruments a full table must hold at least; BTCUSDT must also be among them.</summary>
    public const int MinCoins = 50;

    /// <summary>The folder of the daily snapshots of the margin table.</summary>
    public static string Dir(CryptoStore store) => Path.Combine(store.Root, "margin-brackets");

    /// <summary>
    /// The name is yyyy-MM-dd.json.br, so ordinal name order is also day order, which Latest relies
    /// on.
    /// </summary>
    public static string PathOf(CryptoStore store, DateOnly day) =>
        Path.Combine(Dir(store), $"{day:yyyy-MM-dd}.json.br");

    /// <summary>Checks that the page is a table of tiers, holds enough instruments and BTCUSDT, and packs it
    /// into the archive as the snapshot of the day.</summary>
    public static void Keep(CryptoStore store, DateOnly day, string json, int minCoins = MinCoins)
    {
        // The document is parsed only to check it; the raw text is what gets stored, so the
        // snapshot keeps the venue's page unchanged.
        using (var doc = JsonDocument.Parse(json))
        {
            var coins = List(doc.RootElement);
            // A page that parses but is short or lacks BTCUSDT is rejected before packing, so a
            // cut response never becomes the day's snapshot.
            if (coins.Count < minCoins
                || !coins.Any(e => e.TryGetProperty("symbol", out var s)
                    && s.ValueKind == JsonValueKind.String && s.GetString() == "BTCUSDT"))
                throw new InvalidDataException(
                    $"brackets: a cut table ({coins.Count} coins, BTCUSDT " +
                    $"{(coins.Any(e => e.TryGetProperty("symbol", out var s)
                        && s.ValueKind == JsonValueKind.String && s.GetString() == "BTCUSDT") ? "есть" : "нет")})");
        }

        // Packing to the same day's path again replaces that day's snapshot with the newer page.
        SymbolParamsLog.Pack(PathOf(store, day), json);
    }

    /// <summary>The last snapshot of the margin tiers of one instrument in the archive, if there is one.</summary>
    public static CoinBrackets? Latest(CryptoStore store, string symbol)
    {
        // A missing folder means nothing was ever kept, which is reported as no snapshot rather
        // than an error.
        if (!Directory.Exists(Dir(store))) return null;

        // yyyy-MM-dd.json.br sorts by name exactly as by day — in reverse order the freshest snapshot comes first.
        foreach (var f in Directory.GetFiles(Dir(store), "????-??-??.json.br")
                     .OrderDescending(StringComparer.Ordinal))
        {
            // The glob also matches names such as 9999-99-99, which do not parse as dates; those
            // files are skipped.
            if (!DateOnly.TryParseExact(Path.GetFileName(f)[..10], "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var day))
                continue;

            // A damaged file, or a symbol with a broken ladder, falls back to the previous day
            // instead of failing the run.
            try
            {
                var p = Parse(SymbolParamsLog.Unpack(f), symbol);
                // A null result means the symbol is absent from this snapshot, so the search goes
                // on to the older day.
                if (p is { } v)
                    return new CoinBrackets(symbol, v.Tiers, v.UpdateTime, day);
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
            {
                // A broken snapshot is skipped: take the previous one.
            }
        }

        // Either no files were found, or no snapshot both parsed and listed the symbol.
        return null;
    }

    /// <summary>The margin tiers of one instrument, sorted by floor — or <c>null</c> if the snapshot has no such instrument.
    /// Only the ladder itself is checked: floors following caps from 0, caps above floors, rates between 0 and 1, non-negative
    /// amounts and leverage of at least 1; the rest is taken from the venue as it is.</summary>
    public static (List<MarginTier> Tiers, DateTime UpdateTime)? Parse(string json, string symbol)
    {
        // A malformed page throws JsonException here, outside the catch below; Latest treats that
        // as a broken snapshot.
        using var doc = JsonDocument.Parse(json);

        foreach (var s in List(doc.RootElement))
        {
            // Entries without a string symbol are skipped rather than failing the whole table.
            if (!s.TryGetProperty("symbol", out var cur) || cur.ValueKind != JsonValueKind.String
                || cur.GetString() != symbol) continue;

            try
            {
                var tiers = new List<MarginTier>();
                // Missing fields throw KeyNotFoundException and wrong kinds throw
                // InvalidOperationException or FormatException; all become InvalidDataException
                // below.
                foreach (var t in s.GetProperty("riskBrackets").EnumerateArray())
                    tiers.Add(new MarginTier(
                        t.GetProperty("bracketNotionalFloor").GetDecimal(),
                        t.GetProperty("bracketNotionalCap").GetDecimal(),
                        t.GetProperty("bracketMaintenanceMarginRate").GetDecimal(),
                        t.GetProperty("cumFastMaintenanceAmount").GetDecimal(),
                        t.GetProperty("maxOpenPosLeverage").GetInt32()));
                // The ladder check compares each floor with the previous cap, so the tiers must be
                // sorted by floor first.
                tiers.Sort((a,b) => a.NotionalFloor.CompareTo(b.NotionalFloor));
                Check(symbol, tiers);
                // updateTime is Unix milliseconds; for example, 1700000000000 becomes 2023-11-14
                // 22:13:20 UTC.
                return (tiers, DateTimeOffset.FromUnixTimeMilliseconds(
                    s.GetProperty("updateTime").GetInt64()).UtcDateTime);
            }
            catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
            {
                // A symbol that is present but broken throws instead of returning null, so callers
                // can tell a bad ladder from an absent symbol.
                throw new InvalidDataException($"{symbol}: brackets: {e.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Both Keep and Parse pass through this check, so an empty or differently shaped page never
    /// counts as a table.
    /// </summary>
    private static List<JsonElement> List(JsonElement root)
    {
        // data.brackets — the table: one element per instrument.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("brackets", out var arr) || arr.ValueKind != JsonValueKind.Array
            || arr.GetArrayLength() == 0)
            throw new InvalidDataException("brackets: not the table of tiers");
        // The elements stay bound to the JsonDocument and must not be used after the document is
        // disposed.
        return arr.EnumerateArray().ToList();
    }

    /// <summary>
    /// Any gap or overlap, such as tiers 0–5000 and then 6000–…, rejects the whole symbol.
    /// </summary>
    private static void Check(string symbol, List<MarginTier> tiers)
    {
        if (tiers.Count == 0)
            throw new InvalidDataException($"{symbol}: brackets: no tiers");

        // The tiers form a ladder: each floor is the previous cap, the first one starts at 0. Otherwise the table is broken.
        for (int i = 0; i < tiers.Count; i++)
        {
            var t = tiers[i];
            // Exact decimal equality is needed: a floor of 5000.01 after a cap of 5000 fails.
            if (t.NotionalFloor != (i == 0 ? 0m : tiers[i - 1].NotionalCap)
                || t.NotionalCap <= t.NotionalFloor
                || t.MaintenanceRate <= 0 || t.MaintenanceRate >= 1
                || t.MaintenanceAmount < 0
                || t.MaxLeverage < 1)
                throw new InvalidDataException($"{symbol}: brackets: tier {i + 1} is nonsense");
        }
    }
}
