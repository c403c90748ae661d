/*
 * Keeps a CSV journal of per-symbol trading parameters under root, together with Brotli-packed raw
 * daily snapshots of exchange info and funding info. Record appends a row only when a supported
 * coin's parameters changed since that symbol's last row. Read loads the journal into per-symbol
 * histories in ascending day order. At answers which parameters held on a given day, combining
 * that history with the snapshot days from ObservedDays. Pack writes a snapshot only once, and
 * Unpack reads it back.
 */
namespace FuturesTester.Data.Crypto;

using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using FuturesTester.Data.Storage;

/// <summary>Журнал биржевых характеристик и кладовая снимков.</summary>
public sealed class SymbolParamsLog(string root)
{
    /// <summary>Header of csv file.</summary>
    public const string Header = "date,symbol,tick_size,step_size,min_qty,max_qty,market_max_qty,min_notional,price_precision,quantity_precision,liquidation_fee";

    /// <summary>Параметры файл.</summary>
    public string Path => System.IO.Path.Combine(root, "params.csv");

    /// <summary>Снимки.</summary>
    public string RawDir => System.IO.Path.Combine(root, "exchange-info");

    /// <summary>Позиция снимка за день.</summary>
    public string RawPath(DateOnly day) => System.IO.Path.Combine(RawDir, $"{day:yyyy-MM-dd}.json.br");

    /// <summary>В каждую строку входит дата записи.</summary>
    public Dictionary<string, List<(DateOnly Day, SymbolParams Params)>> Read()
    {
        // The ordinal comparer makes symbol keys case-sensitive and independent of culture.
        var result = new Dictionary<string, List<(DateOnly Day, SymbolParams Params)>>(StringComparer.Ordinal);
        if (!File.Exists(Path))
        {
            // A journal that does not exist yet means no history, not an error.
            return result;
        }
        var lines = AtomicFile.ReadAllLines(Path);
        // The header must match exactly, so an empty file or some other CSV fails loudly instead
        // of being misread.
        if (lines.Length == 0 || lines[0] != Header)
        {
            throw new InvalidDataException(Path + ": not a parameters file");
        }
        for (var i = 1; i < lines.Length; i++)
        {
            var f = lines[i].Split(',');
            // NumberStyles.None accepts digits only, so signs and blanks fail; the values are raw
            // Fixed8 scaled longs, for example a tick of 0.01 stored as 1000000.
            long L(int k) =>
                long.TryParse(f[k], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                    ? n
                    : throw new InvalidDataException($"{Path}, line {i + 1}: «{lines[i]}»");
            // Eleven fields match Header; this check runs before L is first called, so f[k] is
            // never out of range.
            if (f.Length != 11 || !DateOnly.TryParseExact(f[0], "yyyy-MM-dd", out var day) || f[1].Length == 0)
            {
                throw new InvalidDataException($"{Path}, line {i + 1}: «{lines[i]}»");
            }
            var p = new SymbolParams(L(2), L(3), L(4), L(5), L(6), L(7), (int)L(8), (int)L(9), L(10));
            if (!result.TryGetValue(f[1], out var list))
            {
                result[f[1]] = list = [];
            }
            // Within one symbol, days must strictly increase; rows of different symbols may
            // interleave.
            if (list.Count > 0 && list[^1].Day >= day)
            {
                throw new InvalidDataException($"{Path}, line {i + 1}: {f[1]} days not in order");
            }
            list.Add((day, p));
        }
        return result;
    }

    /// <summary>Observed days of the snapshot store, ascending.</summary>
    public List<DateOnly> ObservedDays()
    {
        if (!Directory.Exists(RawDir))
        {
            return [];
        }
        return [.. Directory.GetFiles(RawDir, "????-??-??.json.br")
            .Select(f => DateOnly.ParseExact(System.IO.Path.GetFileName(f)[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Order()];
    }

    /// <summary>Which specification the symbol had on the day.</summary>
    public static SymbolParams? At(
        IReadOnlyList<(DateOnly Day, SymbolParams Params)> history,
        DateOnly day,
        IReadOnlyList<DateOnly> observed)
    {
        /* the latest change on or before the day */
        var index = -1;
        // The loop stops at the first later day, which relies on the ascending order that Read
        // enforces.
        for (var i = 0; i < history.Count && history[i].Day <= day; i++)
        {
            index = i;
        }
        if (index < 0)
        {
            return null;
        }
        DateOnly? next = index + 1 < history.Count ? history[index + 1].Day : null;
        // A row counts only if a snapshot was observed in [day, next change). Example: history
        // {Jan 1 → A, Jan 10 → B} and observed {Jan 5}: Jan 3 gives A, while Jan 7 gives null
        // because nothing confirms A there.
        return observed.Any(o => o >= day && (next is null || o < next.Value))
            ? history[index].Params
            : null;
    }

    /// <summary>Root for funding schedules.</summary>
    public string FundingInfoDir => System.IO.Path.Combine(root, "funding-info");

    /// <summary>Brotli-compressed raw schedule for one day.</summary>
    public string FundingInfoPath(DateOnly day) => System.IO.Path.Combine(FundingInfoDir, $"{day:yyyy-MM-dd}.json.br");

    /// <summary>No-op if the file exists: the raw snapshot never changes.</summary>
    public void KeepRawFundingInfo(DateOnly day, string rawJson)
    {
        // JsonDocument.Parse throws on text that is not JSON, so only a JSON array ever reaches
        // the store.
        using var doc = JsonDocument.Parse(rawJson);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("fundingInfo: not a list");
        }
        Pack(FundingInfoPath(day), rawJson);
    }

    /// <summary>No-op if the file exists: the raw snapshot never changes.</summary>
    public void KeepRaw(DateOnly day, string rawJson) => Pack(RawPath(day), rawJson);

    /// <summary>Unpacks. reads a file from the snapshot store.</summary>
    internal static string Unpack(string path)
    {
        // This is the inverse of Pack: Brotli decompression, then UTF-8 text.
        using var file = File.OpenRead(path);
        using var brotli = new BrotliStream(file, CompressionMode.Decompress);
        using var reader = new StreamReader(brotli, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    internal static void Pack(string path, string rawJson)
    {
        // The first snapshot stored for a day wins, and later calls never overwrite it.
        if (File.Exists(path))
        {
            return;
        }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var source = Encoding.UTF8.GetBytes(rawJson);
        // The buffer is sized by GetMaxCompressedLength, so TryCompress has room; 9 and 22 are the
        // Brotli quality and window bits.
        var packed = new byte[BrotliEncoder.GetMaxCompressedLength(source.Length)];
        if (!BrotliEncoder.TryCompress(source, packed, out var size, 9, 22))
        {
            throw new InvalidOperationException("Brotli could not compress");
        }
        AtomicFile.Write(path, packed.AsSpan(0, size), true);
    }

    /// <returns>Which symbols were written. the rest are already in the journal (repeating the run is safe).</returns>
    public List<string> Record(DateOnly day, CoinRegistry registry)
    {
        var known = Read();
        // This is the latest day over all symbols, or DateOnly.MinValue for an empty journal.
        var lastWritten = known.Values.Select(l => l[^1].Day).DefaultIfEmpty(DateOnly.MinValue).Max();
        // Refusing an earlier day keeps the appended rows valid under Read's strictly ascending
        // day rule.
        if (day < lastWritten)
        {
            throw new InvalidOperationException(
                $"{Path}: day {day} before the last written {lastWritten} — the clock went back?");
        }
        var added = new List<string>();
        var rows = new StringBuilder();
        foreach (var coin in registry.Coins.Where(c => c.Supported && c.InExchangeInfo && c.Params is not null))
        {
            known.TryGetValue(coin.Symbol, out var list);
            // The symbol already has a row for this day or a later one, so rerunning the same day
            // appends nothing.
            if (list is not null && list.Count > 0 && list[^1].Day >= day)
            {
                continue;
            }
            // Parameters that compare equal to the last row are not repeated, so the journal holds
            // only changes.
            if (list is not null && list.Count > 0 && list[^1].Params == coin.Params)
            {
                continue;
            }
            var p = coin.Params!;
            // The longs are written as Fixed8 scaled integers, which is the format that L in Read
            // expects.
            rows.Append(CultureInfo.InvariantCulture, $"{day:yyyy-MM-dd},{coin.Symbol},{p.TickSize},{p.StepSize},{p.MinQty},{p.MaxQty},{p.MarketMaxQty},{p.MinNotional},{p.PricePrecision},{p.QuantityPrecision},{p.LiquidationFee}\n");
            added.Add(coin.Symbol);
        }
        if (rows.Length > 0)
        {
            // The whole file is rewritten as the old content plus the new rows, and the header is
            // supplied when the file is new.
            var content = File.Exists(Path) ? AtomicFile.ReadAllText(Path) : Header + "\n";
            // Without this newline, the first new row would join the old last line and break its
            // field count.
            if (!content.EndsWith('\n'))
            {
                content += "\n";
            }
            CryptoStore.WriteText(Path, content + rows);
        }
        return added; /* empty — a fool-proof run on the same day does not change the files */
    }
}
