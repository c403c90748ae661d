/*
 * Collects the outcome of one import run for a symbol: problem messages, a journal, counters of
 * files, bytes, trade days and trade-id gaps, and flags for a stop, an interruption and what the
 * run is waiting for.
 */
namespace FuturesTester.Data.Crypto;

/// <summary>What comes of one run over a symbol.</summary>
public sealed class CryptoImportReport(string symbol)
{
    public string Symbol { get; } = symbol;
    public List<string> Problems { get; } = [];
    public List<string> Journal { get; } = [];
    public int FilesRead { get; set; }
    public int FilesUpToDate { get; set; }
    public long BytesDownloaded { get; set; }
    public int TradeDaysAggregated { get; set; }
    public int TradeDaysRaw { get; set; }
    public long IdGapBreaks { get; set; }
    public long IdGapMissing { get; set; }

    public bool Stopped { get; set; }

    public bool Interrupted { get; set; }

    public string? Waiting { get; set; }
}
