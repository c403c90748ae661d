/*
 * Serializes price bars to a fixed binary layout and back. Write checks that open times strictly
 * increase and that each volume fits 32 bits, builds the whole file image in memory, then hands it
 * to AtomicFile.Write, so a reader sees either the old file or the complete new one. Read loads
 * the bytes through AtomicFile's shared read and decodes them only if the magic, version and exact
 * length agree with the header count.
 */
using System.Buffers.Binary;
using System.Text;

namespace FuturesTester.Data.Storage;

/// <summary>Little-endian: a 32-byte header (magic, version, count), then 28-byte records.</summary>
public static class BarFile
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FTM1");

    /// <summary>
    /// A record is the 8-byte open time, four 4-byte prices at offsets 8, 12, 16 and 20, and the
    /// volume at 24, which makes 28 bytes; the header uses bytes 0 to 15 and leaves 16 to 31 zero.
    /// </summary>
    private const int Version = 1, HeaderSize = 32, RecordSize = 28;
    public static void Write(string path, IReadOnlyList<Bar> bars)
    {
        // Equal times are rejected as well as decreasing ones; an empty or one-bar list passes.
        for (int i = 1; i < bars.Count; i++)
            if (bars[i].OpenTimeMs <= bars[i - 1].OpenTimeMs)
                throw new ArgumentException($"Bars must be strictly increasing in time (index {i})");

        // Three bars need 32 + 3 × 28 = 116 bytes, with bar 2 starting at offset 32 + 2 × 28 = 88.
        var buffer = new byte[HeaderSize + bars.Count * RecordSize];
        Magic.CopyTo(buffer, 0);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), Version);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8), bars.Count);

        for (int i = 0; i < bars.Count; i++)
        {
            var span = buffer.AsSpan(HeaderSize + i * RecordSize);
            var bar = bars[i];
            BinaryPrimitives.WriteInt64LittleEndian(span, bar.OpenTimeMs);
            BinaryPrimitives.WriteInt32LittleEndian(span[8..], bar.Open);
            BinaryPrimitives.WriteInt32LittleEndian(span[12..], bar.High);
            BinaryPrimitives.WriteInt32LittleEndian(span[16..], bar.Low);
            BinaryPrimitives.WriteInt32LittleEndian(span[20..], bar.Close);
            // A throw here leaves the target file untouched, because nothing reaches disk until
            // the buffer is complete.
            if (bar.Volume > int.MaxValue || bar.Volume < 0)
                throw new ArgumentException(
                    $"Bar {bar.OpenTimeMs}: volume {bar.Volume} does not fit the CME bar file");
            BinaryPrimitives.WriteInt32LittleEndian(span[24..], (int)bar.Volume);
        }

        AtomicFile.Write(path, buffer);
    }

    public static Bar[] Read(string path)
    {
        var buffer = AtomicFile.ReadAllBytes(path);
        if (buffer.Length < HeaderSize || !buffer.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException(path + ": not a bar file");
        int version = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4));
        if (version != Version) throw new InvalidDataException($"{path}: unsupported version {version}");

        long count = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(8));
        // The count is a long, so the product is computed in 64 bits; a truncated or padded file
        // fails here instead of reading past the end.
        if (buffer.Length != HeaderSize + count * RecordSize)
            throw new InvalidDataException($"{path}: size does not match {count} bars");

        var bars = new Bar[count];
        for (int i = 0; i < count; i++)
        {
            var span = buffer.AsSpan(HeaderSize + i * RecordSize);
            bars[i] = new Bar(
                BinaryPrimitives.ReadInt64LittleEndian(span),
                BinaryPrimitives.ReadInt32LittleEndian(span[8..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[12..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[16..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[20..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[24..]));
        }
        return bars;
    }
}
