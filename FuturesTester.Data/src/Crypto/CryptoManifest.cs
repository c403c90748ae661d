/*
 * Keeps each symbol's inventory of local data files as indented JSON. SymbolManifest holds
 * symbol-wide settings and a sorted map of ManifestEntry records keyed by bucket key. Load reads
 * it back through AtomicFile, and Save writes it through CryptoStore.WriteText, both with the same
 * serializer options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FuturesTester.Data.Storage;
using SysFile = System.IO.File;

namespace FuturesTester.Data.Crypto;

// ═══════════════════════════════════════════════════════════════════════════════════════
//  CryptoManifest — THE LOCAL INVENTORY
// ═══════════════════════════════════════════════════════════════════════════════════════
//  Every file, whether or not it is trusted — and, for each, the local parser's
//  structural notes (tail price/time, trade-id gaps). Kept beside the data as JSON.
//  ─────────────────────────────────────────────────────────────────────────────────────
public sealed class ManifestEntry
{
    public string Key      { get; set; } = "";
    public long   Size     { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string ETag     { get; set; } = "";

    public string Status    { get; set; } = "";
    public string? Error    { get; set; }

    public string? Sha256   { get; set; }
    public int    ParserVersion { get; set; }
    public DateTime CheckedAtUtc { get; set; }
    public string? Source   { get; set; }

    /// <summary>
    /// These optional fields stay null until set, and the default options write them as JSON nulls.
    /// </summary>
    public long?  TailTimeMs       { get; set; }
    public long?  TailPrice        { get; set; }
    public long?  TailQty          { get; set; }
    public bool?  TailBuyerIsMaker { get; set; }
    public long?  TailCarry        { get; set; }

    public int?   IdGapBreaks      { get; set; }
    public long?  IdGapMissing     { get; set; }
}

/// <summary>One symbol's whole local story.</summary>
public sealed class SymbolManifest
{
    public string Symbol { get; set; } = "";
    public int    PriceDecimals { get; set; }
    public int    QtyDecimals   { get; set; }
    public long?  FundingBorderMs { get; set; }
    public long?  MarkBorderMs    { get; set; }
    public DateTime? TopUpUtc     { get; set; }
    public bool   TradesKeptUp    { get; set; }

    /// <summary>Keyed by bucket key, in ordinal order.</summary>
    public SortedDictionary<string, ManifestEntry> Files { get; set; }
        = new(StringComparer.Ordinal);

    public static SymbolManifest Load(string path, string symbol)
    {
        // A missing file is not an error: the caller gets an empty manifest with only Symbol set.
        if (!SysFile.Exists(path)) return new SymbolManifest { Symbol = symbol };
        // A file holding the JSON literal null deserializes to null, which is reported as empty
        // instead of returned.
        var m = JsonSerializer.Deserialize<SymbolManifest>(AtomicFile.ReadAllText(path), Json)
                ?? throw new InvalidDataException($"{path}: empty");
        // This is an ordinal, case-sensitive check, so a manifest stored under another symbol's
        // path is rejected rather than merged.
        if (m.Symbol != symbol)
            throw new InvalidDataException($"{path}: inventory of {m.Symbol}, not {symbol}");
        return m;
    }

    /// <summary>
    /// Each save serializes the whole manifest, not just the changed entries.
    /// </summary>
    public void Save(string path) => CryptoStore.WriteText(path, JsonSerializer.Serialize(this, Json));
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
