using FuturesTester.Data.MotiveWave;

namespace FuturesTester.Data.Import;

/// <summary>Summary of one bulk bar import.</summary>
public sealed class BarImportResult
{
    /// <summary>
    /// The contract folder these counts were read from.
    /// </summary>
    public required MwContractFolder Folder { get; init; }
    public int FilesRead { get; set; }
    public int BarsDecoded { get; set; }

    /// <summary>Bars now stored for the contract after merging.</summary>
    public int BarsStored { get; set; }

    /// <summary>Bars rejected for timestamps off the minute grid.</summary>
    public int RejectedOffGrid { get; set; }

    /// <summary>
    /// Bars rejected for being inconsistent.
    /// </summary>
    public int RejectedInconsistent { get; set; }
    /// <summary>
    /// Bars rejected on their volume.
    /// </summary>
    public int RejectedVolume { get; set; }

    /// <summary>Settlement marker bars skipped.</summary>
    public int SettlementMarkers { get; set; }

    /// <summary>Stored bars updated for the last minute.</summary>
    public int UpdatedLastMinute { get; set; }

    /// <summary>
    /// Errors met while reading files, one entry per error.
    /// </summary>
    public List<string> FileErrors { get; } = new();

    /// <summary>Files that could not be imported because their content is unsupported.</summary>
    public List<string> FilesUnsupported { get; } = new();

    /// <summary>
    /// Minutes where the stored bar and the cached bar differ, with both bars kept.
    /// </summary>
    public List<BarConflict> Conflicts { get; } = new();

    /// <summary>Timestamps added inside the span already stored.</summary>
    public HashSet<long> AddedInsideStored { get; } = new();

    /// <summary>Timestamps changed at the edge of the stored span.</summary>
    public HashSet<long> EdgeChanged { get; } = new();
}
