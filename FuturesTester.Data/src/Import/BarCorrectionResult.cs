using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>Outcome of a correction pass. Bars are never deleted — only changed:
/// the stored copy goes into the change log, the cached minute takes its place.</summary>
public sealed class BarCorrectionResult
{
    public required string BackupPath { get; init; }
    public required string LogPath { get; init; }

    /// <summary>Conflicting minutes whose cache had data in the run's range.</summary>
    public int CachedMinutesInRange { get; set; }

    /// <summary>
    /// Minutes written with the cached value.
    /// </summary>
    public int Replaced { get; set; }
    /// <summary>Cached minutes spot-checked: bar already present and identical.</summary>
    public int Identical { get; set; }
    /// <summary>Cached minutes absent from the stored file — left untouched.</summary>
    public int MissingInStorage { get; set; }
    /// <summary>Minutes where the cached copy was not strictly better — left untouched.</summary>
    public int KeptStored { get; set; }

    /// <summary>
    /// Each replaced minute as a pair of old stored and new cached bar, the same pairs that go into
    /// the change log.
    /// </summary>
    public List<BarConflict> Changes { get; } = [];

    /// <summary>A replacement set was refused because the file changed after the
    /// bars were read for it. Nothing was written; a retry rereads.</summary>
    public bool Refused { get; set; }
}
