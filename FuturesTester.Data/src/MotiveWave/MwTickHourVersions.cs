using System.IO.Compression;

namespace FuturesTester.Data.MotiveWave;

/// <summary>Every version of one UTC hour of ticks found in a contract folder.</summary>
public sealed record MwTickHourVersions(long HourMs, IReadOnlyList<MwTickVersion> Versions);

/// <summary>
/// One copy of a tick hour: a loose <c>{hour}.tick_data</c> file (<paramref name="Entry"/> null) or that
/// entry inside a zip archive of the folder.
/// </summary>
public sealed record MwTickVersion(string File, string? Entry)
{
    /// <summary>The whole tick file.</summary>
    public byte[] Load()
    {
        if (Entry is null) return Storage.AtomicFile.ReadAllBytes(File);
        using var zip = ZipFile.OpenRead(File);
        var entry = zip.GetEntry(Entry) ?? throw new FileNotFoundException($"{Entry} is gone from the archive", File);
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>The version as a reader finds it: the file, or the archive and its entry.</summary>
    public string Describe() =>
        Entry is null ? Path.GetFileName(File) : $"{Path.GetFileName(File)}:{Entry}";
}

/// <summary>The tick hours of a contract folder, and the names that could not be read.</summary>
public sealed record MwTickScan(IReadOnlyList<MwTickHourVersions> Hours, IReadOnlyList<string> Errors);
