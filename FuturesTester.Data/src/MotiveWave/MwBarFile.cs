using System.Buffers.Binary;

namespace FuturesTester.Data.MotiveWave;

/// <summary>
/// One bar as MotiveWave keeps it: the open time in UTC milliseconds, prices in instrument points and the
/// volume. A bar with zero volume is a settlement marker, not a trade.
/// </summary>
public readonly record struct MwBar(long OpenTimeMs, float Open, float High, float Low, float Close, float Volume);

/// <summary>The bars of one decoded bar file.</summary>
public sealed record MwBarFile(IReadOnlyList<MwBar> Bars);

/// <summary>
/// Reads MotiveWave's bar files: the weekly minute files (<c>{week}.bar_data1</c>) and the daily files
/// (<c>{week}.bar_data1440</c>) of a contract folder, where week counts whole weeks of 604,800,000 ms
/// from the UNIX epoch and names the file's first moment.
///
/// Like the tick files every number is big-endian: a 24 byte header of u32 magic, i32 version, i32 bar
/// period in minutes, i64 first moment in UTC ms and i32 bar count, then one 28 byte record per bar of
/// i64 open time in UTC ms and f32 open, high, low, close and volume.
/// </summary>
public static class MwBarFileReader
{
    /// <summary>"MWB1" read as a big-endian number.</summary>
    public const uint Magic = 0x4D574231;

    /// <summary>The only format version mapped.</summary>
    public const int SupportedVersion = 1;

    /// <summary>One week in milliseconds, the span of a bar file and the unit of its name.</summary>
    public const long WeekMs = 7 * 86_400_000L;

    private const int HeaderSize = 24, RecordSize = 28;

    /// <param name="data">The whole file.</param>
    /// <param name="firstMinuteMs">The file's first moment, from its name.</param>
    /// <param name="period">The bar length in minutes the file must hold.</param>
    /// <exception cref="NotSupportedException">A format version that is not mapped.</exception>
    /// <exception cref="InvalidDataException">The framing or the bars do not match the header.</exception>
    public static MwBarFile Read(byte[] data, long firstMinuteMs, int period = 1)
    {
        ReadOnlySpan<byte> d = data;
        if (d.Length < 12)
            throw new InvalidDataException("Bar file too short for a header");
        uint magic = BinaryPrimitives.ReadUInt32BigEndian(d);
        if (magic != Magic)
            throw new InvalidDataException($"Unknown bar file magic 0x{magic:X8}");
        // The version is checked before the rest of the header, so a file of an unmapped version is
        // reported as such whatever follows.
        int version = BinaryPrimitives.ReadInt32BigEndian(d[4..]);
        if (version != SupportedVersion)
            throw new NotSupportedException($"bar file version {version} is not mapped");
        if (d.Length < HeaderSize)
            throw new InvalidDataException("Bar file header truncated");

        int filePeriod = BinaryPrimitives.ReadInt32BigEndian(d[8..]);
        if (filePeriod != period)
            throw new InvalidDataException($"Bar period {filePeriod} min, expected {period}");
        long start = BinaryPrimitives.ReadInt64BigEndian(d[12..]);
        if (start != firstMinuteMs)
            throw new InvalidDataException($"Header start {start} != file name {firstMinuteMs}");
        int count = BinaryPrimitives.ReadInt32BigEndian(d[20..]);
        long expected = HeaderSize + (long)count * RecordSize;
        if (count < 0 || d.Length != expected)
            throw new InvalidDataException($"Bar file size {d.Length} != {expected} for {count} bars");

        var bars = new MwBar[count];
        for (int i = 0; i < count; i++)
        {
            var r = d.Slice(HeaderSize + i * RecordSize, RecordSize);
            var bar = new MwBar(
                BinaryPrimitives.ReadInt64BigEndian(r),
                BinaryPrimitives.ReadSingleBigEndian(r[8..]),
                BinaryPrimitives.ReadSingleBigEndian(r[12..]),
                BinaryPrimitives.ReadSingleBigEndian(r[16..]),
                BinaryPrimitives.ReadSingleBigEndian(r[20..]),
                BinaryPrimitives.ReadSingleBigEndian(r[24..]));
            // Bars open on whole minutes, not before the file's first moment, each later than the one
            // before.
            if (bar.OpenTimeMs < start || bar.OpenTimeMs % 60_000 != 0
                || (i > 0 && bar.OpenTimeMs <= bars[i - 1].OpenTimeMs))
                throw new InvalidDataException($"Bar {i} opens at {bar.OpenTimeMs}, out of place");
            bars[i] = bar;
        }
        return new MwBarFile(bars);
    }

    /// <summary>The bars of a daily file, <paramref name="week"/> being the number its name starts with.</summary>
    public static IEnumerable<MwBar> ReadDaily(byte[] data, long week) =>
        Read(data, week * WeekMs, 1440).Bars;
}
