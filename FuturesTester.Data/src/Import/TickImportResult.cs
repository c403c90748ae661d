using FuturesTester.Data.MotiveWave;

namespace FuturesTester.Data.Import;

/// <summary>
///     Summary of one bulk tick import.
/// </summary>
public sealed class TickImportResult
{
    /// <summary>
    /// The contract folder these counts were read from.
    /// </summary>
    public required MwContractFolder Folder { get; init; }

    /// <summary>Hours with a file read.</summary>
    public int HoursRead { get; set; }

    /// <summary>Hours for which more than one differing version was found.</summary>
    public int HoursWithDifferingVersions { get; set; }

    /// <summary>Hours added to the store.</summary>
    public int HoursAdded { get; set; }

    /// <summary>Hours whose stored rows were replaced by a larger version.</summary>
    public int HoursGrown { get; set; }

    /// <summary>Hours where the stored copy was kept.</summary>
    public int HoursKeptStored { get; set; }

    /// <summary>
    /// Trading days rewritten to the store, with the days found unchanged counted next.
    /// </summary>
    public int DaysWritten { get; set; }
    public int DaysUnchanged { get; set; }
    /// <summary>
    /// Counts only the ticks in days that were written.
    /// </summary>
    public long TicksInWrittenDays { get; set; }

    /// <summary>Ticks rejected for a price off the tick grid.</summary>
    public long RejectedOffGrid { get; set; }

    /// <summary>
    /// Ticks rejected on their size.
    /// </summary>
    public long RejectedSize { get; set; }
    /// <summary>
    /// The quote checks below are counted in ticks, like the other rejections.
    /// </summary>
    public long MissingQuote { get; set; }
    public long BadQuoteSize { get; set; }
    public long CrossedQuote { get; set; }
    public List<string> Errors { get; } = new();
}
