namespace FuturesTester.Data.Crypto;

using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Columns of numbers in one Brotli-compressed file. The header is the magic (4 ASCII bytes), the version,
/// the column count, the row count and the format version; then each column is its byte size followed by
/// the differences between neighbouring values, each as a zigzag varint.
/// </summary>
public static class ColumnFile
{
    public const int Version = 1;
    /// <summary>The default Brotli quality.</summary>
    public const int DefaultQuality = 9;

    /// <summary>
    /// Reads a file and checks it: the magic, the version, the expected column count, a row count that fits
    /// an int, every column's size and every number. Returns the columns and the format version.
    /// </summary>
    public static (long[][] Columns, int Version) Read(string path, string magic, int expectedColumns)
    {
        byte[] raw;
        // Shared read and delete access let the file be read while another process writes,
        // replaces or deletes it.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var br = new BrotliStream(file, CompressionMode.Decompress))
        using (var ms = new MemoryStream())
        {
            // Corrupt Brotli data is reported as InvalidDataException so callers handle it like
            // any other bad file.
            try { br.CopyTo(ms); }
            catch (InvalidOperationException e) { throw new InvalidDataException($"{Path.GetFileName(path)}: broken compression ({e.Message})"); }
            raw = ms.ToArray();
        }

        string name = Path.GetFileName(path);
        // The 24 bytes are the fixed header: magic 4, version 4, column count 4, row count 8,
        // format version 4.
        if (raw.Length < 24 || Encoding.ASCII.GetString(raw, 0, 4) != magic)
            throw new InvalidDataException($"{name}: not a {magic} file");
        int version = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(4));
        if (version != Version) throw new InvalidDataException($"{name}: version {version}, expected {Version}");
        int count = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(8));
        long rows = BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(12));
        int formatVersion = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(20));
        // Rows must fit an int to size the arrays; a negative count is refused as corrupt.
        if (count != expectedColumns || rows < 0 || rows > int.MaxValue)
            throw new InvalidDataException($"{name}: {count} columns of {rows} rows");

        var result = new long[count][];
        int pos = 24;
        for (int c = 0; c < count; c++)
        {
            if (pos + 8 > raw.Length) throw new InvalidDataException($"{name}: cut short");
            long size = BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(pos));
            pos += 8;
            // Checks the declared column size against the bytes left, so a bad size cannot read
            // past the buffer or overflow the int cast below.
            if (size < 0 || pos + size > raw.Length) throw new InvalidDataException($"{name}: cut short");
            int end = pos + (int)size;
            var col = new long[rows];
            long prev = 0;
            for (long r = 0; r < rows; r++)
            {
                // Values are stored as differences from the previous row, starting from 0; a
                // column of 100, 105, 103 stores 100, 5, -2.
                prev += ReadVarint(raw, ref pos, end, name);
                col[r] = prev;
            }
            // Each column must use exactly its declared bytes, and no bytes may follow the last
            // one.
            if (pos != end) throw new InvalidDataException($"{name}: column {c} has bytes left over");
            result[c] = col;
        }
        if (pos != raw.Length) throw new InvalidDataException($"{name}: bytes after the last column");
        return (result, formatVersion);
    }

    /// <summary>
    /// Writes the columns, all of one length, with the header <see cref="Read"/> checks, Brotli-compressed at
    /// <see cref="DefaultQuality"/>, in one atomic replace of the file.
    /// </summary>
    public static void Write(string path, string magic, int formatVersion, long[][] columns)
    {
        long rows = columns.Length > 0 ? columns[0].Length : 0;
        // One row count stands in the header for every column.
        if (columns.Any(c => c.Length != rows)) throw new ArgumentException($"{Path.GetFileName(path)}: columns of different lengths");

        var buf = new List<byte>();
        buf.AddRange(Encoding.ASCII.GetBytes(magic));
        Span<byte> head = stackalloc byte[20];
        BinaryPrimitives.WriteInt32LittleEndian(head, Version);
        BinaryPrimitives.WriteInt32LittleEndian(head[4..], columns.Length);
        BinaryPrimitives.WriteInt64LittleEndian(head[8..], rows);
        BinaryPrimitives.WriteInt32LittleEndian(head[16..], formatVersion);
        buf.AddRange(head.ToArray());

        var col = new List<byte>();
        Span<byte> size = stackalloc byte[8];
        foreach (var column in columns)
        {
            col.Clear();
            long prev = 0;
            foreach (long v in column) { WriteVarint(col, v - prev); prev = v; }
            BinaryPrimitives.WriteInt64LittleEndian(size, col.Count);
            buf.AddRange(size.ToArray());
            buf.AddRange(col);
        }

        var raw = buf.ToArray();
        using var packed = new MemoryStream();
        using (var br = new BrotliStream(packed, new BrotliCompressionOptions { Quality = DefaultQuality }, leaveOpen: true))
            br.Write(raw);
        Storage.AtomicFile.Write(path, packed.GetBuffer().AsSpan(0, (int)packed.Length));
    }

    private static void WriteVarint(List<byte> buf, long v)
    {
        // Zigzag maps small negatives to small unsigned values: 0, -1, 1, -2 become 0, 1, 2, 3.
        ulong x = (ulong)((v << 1) ^ (v >> 63));   // zigzag
        while (x >= 0x80) { buf.Add((byte)(x | 0x80)); x >>= 7; }
        buf.Add((byte)x);
    }

    private static long ReadVarint(byte[] raw, ref int pos, int end, string name)
    {
        ulong x = 0;
        for (int shift = 0; ; shift += 7)
        {
            // A varint longer than ten bytes, or one that runs past its column, is refused instead
            // of read on.
            if (pos >= end || shift > 63) throw new InvalidDataException($"{name}: broken number");
            byte b = raw[pos++];
            x |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) break;
        }
        // Reverses the zigzag: even values are non-negative, odd ones negative.
        return (long)(x >> 1) ^ -(long)(x & 1);
    }
}
