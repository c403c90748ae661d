/*
 * Stores trades with their quotes as fixed 33-byte records behind a 16-byte header, and
 * gzip-compresses the whole image before AtomicFile.Write puts it in place. Read decompresses the
 * full file into memory, then checks the magic and that the length matches the header count before
 * decoding each record. ReadCount decompresses only the header, so it can report the size of a
 * large file without inflating it.
 */
using System.Buffers.Binary;
using System.Text;

namespace FuturesTester.Data.Storage;

/// <summary>Little-endian: a 16-byte header (magic, version, count), then 33-byte records
/// carrying each trade with its quote and aggressor side. The whole file is gzipped.</summary>
public static class TickFile
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FTT1");
    /// <summary>
    /// A record is the 8-byte time, six 4-byte fields (price, size, bid, ask, bid size, ask size)
    /// at offsets 8 to 28, and one byte for the side at 32: 8 + 24 + 1 = 33.
    /// </summary>
    private const int Version = 1, HeaderSize = 16, RecordSize = 33;

    public static void Write(string path, IReadOnlyList<Tick> ticks)
    {
        // Two ticks need 16 + 2 × 33 = 82 bytes before compression.
        var buffer = new byte[HeaderSize + ticks.Count * RecordSize];
        Magic.CopyTo(buffer, 0);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), Version);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8), ticks.Count);

        for (int i = 0; i < ticks.Count; i++)
        {
            var span = buffer.AsSpan(HeaderSize + i * RecordSize);
            var tick = ticks[i];
            BinaryPrimitives.WriteInt64LittleEndian(span, tick.TimeMs);
            BinaryPrimitives.WriteInt32LittleEndian(span[8..], tick.Price);
            BinaryPrimitives.WriteInt32LittleEndian(span[12..], tick.Size);
            BinaryPrimitives.WriteInt32LittleEndian(span[16..], tick.Bid);
            BinaryPrimitives.WriteInt32LittleEndian(span[20..], tick.Ask);
            BinaryPrimitives.WriteInt32LittleEndian(span[24..], tick.BidSize);
            BinaryPrimitives.WriteInt32LittleEndian(span[28..], tick.AskSize);
            // The side is kept as a single byte, and Read casts that byte back to Aggressor.
            span[32] = (byte)tick.Side;
        }

        // Gzipped: tick records repeat much of their content and compress well.
        byte[] bytes;
        using (var payload = new MemoryStream())
        {
            // The inner using disposes the gzip stream before ToArray, which writes its last
            // compressed block and trailer into payload; leaveOpen stops that disposal from
            // closing payload.
            using (var gz = new System.IO.Compression.GZipStream(payload,
                System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(buffer);
            bytes = payload.ToArray();
        }

        AtomicFile.Write(path, bytes);
    }

    /// <summary>Reads only the header's record count.</summary>
    public static long ReadCount(string path)
    {
        // Disposing the gzip stream also closes the file stream opened by OpenShared.
        using var stream = new System.IO.Compression.GZipStream(
            AtomicFile.OpenShared(path), System.IO.Compression.CompressionMode.Decompress);
        Span<byte> header = stackalloc byte[HeaderSize];
        // ReadExactly throws EndOfStreamException when the decompressed data is shorter than the
        // header.
        stream.ReadExactly(header);
        if (!header[..4].SequenceEqual(Magic))
            throw new InvalidDataException(path + ": not a tick file");
        // Bytes 4 to 7 hold the version and are skipped; the count comes from bytes 8 to 15.
        return BinaryPrimitives.ReadInt64LittleEndian(header[8..]);
    }

    public static Tick[] Read(string path)
    {
        using var gz = new System.IO.Compression.GZipStream(
            AtomicFile.OpenShared(path), System.IO.Compression.CompressionMode.Decompress);

        byte[] buffer;
        using (var payload = new MemoryStream())
        {
            // A file that is not gzip fails during this copy with the decompressor's exception,
            // before the magic test is reached.
            gz.CopyTo(payload);
            buffer = payload.ToArray();
        }
        if (buffer.Length < HeaderSize || !buffer.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException(path + ": not a tick file");

        long count = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(8));
        // The count is a long, so the product is computed in 64 bits; a length that disagrees with
        // the header fails here before any record is decoded.
        if (buffer.Length != HeaderSize + count * RecordSize)
            throw new InvalidDataException($"{path}: size does not match {count} ticks");

        var ticks = new Tick[count];
        for (int i = 0; i < count; i++)
        {
            var span = buffer.AsSpan(HeaderSize + i * RecordSize);
            ticks[i] = new Tick(
                BinaryPrimitives.ReadInt64LittleEndian(span),
                BinaryPrimitives.ReadInt32LittleEndian(span[8..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[12..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[16..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[20..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[24..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[28..]),
                (MotiveWave.Aggressor)span[32]);
        }
        return ticks;
    }
}
