/*
 * Builds MotiveWave cache bytes in memory for the import tests. Bar files are big-endian with a
 * 24-byte header and 28-byte records; V96 tick hours have a 28-byte header and 20-byte records;
 * Zip makes single-entry archives. An instance owns a fresh temp folder, Folder creates nested
 * folders inside it, and Dispose deletes the whole tree. Tests write these bytes into folders,
 * point the reader or importer at them, and slice the arrays to make cut-off files.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using FuturesTester.Data.MotiveWave;

namespace FuturesTester.Tests.Data;

/// <summary>Writes MotiveWave cache files in the layout the reader reads, in a temp folder of its own.</summary>
internal sealed class CacheFiles : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a unique suffix to the ft-data- prefix, so concurrent instances
    /// never share a folder.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("ft-data-").FullName;

    public string Folder(params string[] parts)
    {
        // The root comes first and the parts nest in the order given. CreateDirectory makes any
        // missing parents and does nothing if the folder exists.
        var path = Path.Combine([Dir, .. parts]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Bar file bytes: magic, version, period, first moment, count, then 28 byte bars.</summary>
    public static byte[] Bars(long firstMs, int period, params MwBar[] bars) => Bars(firstMs, period, 1, bars);

    /// <summary>
    /// Taking the version lets a test write an unmapped version such as 2. For one bar the array is
    /// 24 + 28 = 52 bytes, the size the importer's size check expects.
    /// </summary>
    public static byte[] Bars(long firstMs, int period, int version, MwBar[] bars)
    {
        var d = new byte[24 + bars.Length * 28];
        BinaryPrimitives.WriteUInt32BigEndian(d, MwBarFileReader.Magic);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(4), version);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(8), period);
        BinaryPrimitives.WriteInt64BigEndian(d.AsSpan(12), firstMs);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(20), bars.Length);
        for (int i = 0; i < bars.Length; i++)
        {
            // Record i starts at 24 + i × 28: an 8-byte open time, then five 4-byte floats for
            // open, high, low, close and volume.
            var r = d.AsSpan(24 + i * 28);
            var b = bars[i];
            BinaryPrimitives.WriteInt64BigEndian(r, b.OpenTimeMs);
            BinaryPrimitives.WriteSingleBigEndian(r[8..], b.Open);
            BinaryPrimitives.WriteSingleBigEndian(r[12..], b.High);
            BinaryPrimitives.WriteSingleBigEndian(r[16..], b.Low);
            BinaryPrimitives.WriteSingleBigEndian(r[20..], b.Close);
            BinaryPrimitives.WriteSingleBigEndian(r[24..], b.Volume);
        }
        return d;
    }

    /// <summary>A V96 tick hour, layout 2: (ms into the hour, size, price, ask, bid) per tick.</summary>
    public static byte[] Ticks(long hourMs, params (int OffsetMs, int Size, float Price, float Ask, float Bid)[] ticks)
    {
        // One tick gives 28 + 20 = 48 bytes, the size the importer's V96 check expects.
        var d = new byte[28 + ticks.Length * 20];
        BinaryPrimitives.WriteUInt32BigEndian(d, MwTickFileReader.MagicV96);
        // Layout 2 sits at offset 4, followed by the tick count and two 8-byte moments.
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(4), 2);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(8), ticks.Length);
        BinaryPrimitives.WriteInt64BigEndian(d.AsSpan(12), hourMs);
        // The second moment is the hour start plus the last tick's offset, or the hour start alone
        // when there are no ticks.
        BinaryPrimitives.WriteInt64BigEndian(d.AsSpan(20), hourMs + (ticks.Length > 0 ? ticks[^1].OffsetMs : 0));
        for (int i = 0; i < ticks.Length; i++)
        {
            var r = d.AsSpan(28 + i * 20);
            var t = ticks[i];
            BinaryPrimitives.WriteInt32BigEndian(r, t.OffsetMs);
            BinaryPrimitives.WriteInt32BigEndian(r[4..], t.Size);
            BinaryPrimitives.WriteSingleBigEndian(r[8..], t.Price);
            BinaryPrimitives.WriteSingleBigEndian(r[12..], t.Ask);
            BinaryPrimitives.WriteSingleBigEndian(r[16..], t.Bid);
        }
        return d;
    }

    public static void Zip(string path, string entry, byte[] content)
    {
        // Create mode starts a new archive. The entry stream is disposed before the archive, so
        // the content is written before the archive closes.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var s = zip.CreateEntry(entry).Open();
        s.Write(content);
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open doesn't fail the test; any
        // other exception still propagates.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
