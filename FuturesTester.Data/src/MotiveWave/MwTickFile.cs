using System.Buffers.Binary;

namespace FuturesTester.Data.MotiveWave;

/// <summary>One decoded tick event file (everything in its UTC hour), any supported format.</summary>
public sealed record MwTickFile(
    MwTickFormat Format,
    long HourStartMs,
    IReadOnlyList<MwTick> Ticks);

/// <summary>
/// Reads MotiveWave's tick event files: V96, a 28 byte header plus fixed 20 or 28 byte records,
/// and V98, a self describing format.
///
/// V98 records carry the side; for V96 it is inferred from the trade price and the top of book.
/// Times are UTC milliseconds; interpreting them as an exchange session is the caller's job.
/// </summary>
public static class MwTickFileReader
{
    /// <summary>V96, classic fixed records.</summary>
    public const uint MagicV96 = 847362966;
    /// <summary>V98, self describing records.</summary>
    public const uint MagicV98 = 847362968;

    private const int V96HeaderSize = 28;
    private const long HourMs = 3_600_000;

    // V98 field ids; fields with other ids are skipped.
    private const ushort FOffset = 1, FPrice = 2, FSize = 3, FSide = 5, FBid = 6, FAsk = 7,
        FBidSize = 8, FAskSize = 9;

    /// <param name="data">Whole file from the magic to the end of its payload.</param>
    /// <param name="fileHourMs">Hour start in milliseconds, derived from the file name.</param>
    /// <exception cref="System.IO.InvalidDataException">The framing does not match the declared counts.</exception>
    public static MwTickFile Read(ReadOnlySpan<byte> data, long fileHourMs)
    {
        if (data.Length < 4)
            throw new System.IO.InvalidDataException("File too short for a header");

        // The first four bytes pick the format; both formats store every number big-endian.
        MwTickFile file = BinaryPrimitives.ReadUInt32BigEndian(data) switch
        {
            MagicV96 => ReadV96(data),
            MagicV98 => ReadV98(data),
            uint magic => throw new System.IO.InvalidDataException(
                $"Unknown tick file magic 0x{magic:X8}")
        };

        // The file name and the header must agree on the hour, so a renamed or misplaced file is
        // rejected instead of shifting every tick by whole hours.
        if (file.HourStartMs != fileHourMs)
            throw new System.IO.InvalidDataException(
                $"Header hour {file.HourStartMs} != file name {fileHourMs}");
        // Equal times are allowed, since several trades can share a millisecond; only a step
        // backwards is rejected.
        for (int i = 1; i < file.Ticks.Count; i++)
            if (file.Ticks[i].TimeMs < file.Ticks[i - 1].TimeMs)
                throw new System.IO.InvalidDataException($"Tick {i} goes back in time");

        return file;
    }

    // QSHF96: u32 magic, i32 layout, i32 count, i64 hour start, i64 last tick time,
    // then fixed records of i32 msOffset, i32 size, f32 price, f32 ask, then either f32 bid or
    // i32 askSize, f32 bid, i32 bidSize.
    private static MwTickFile ReadV96(ReadOnlySpan<byte> d)
    {
        if (d.Length < V96HeaderSize)
            throw new System.IO.InvalidDataException("V96 header truncated");

        int layout = BinaryPrimitives.ReadInt32BigEndian(d[4..]);
        int count = BinaryPrimitives.ReadInt32BigEndian(d[8..]);
        // Layout 1 records happen to be as long as the header, 28 bytes, hence the reuse of the
        // constant. Layout 0 is accepted only for an empty file, where no record size is needed.
        int recordSize = layout switch
        {
            0 when count == 0 => 0,
            1 => V96HeaderSize,
            2 => 20,
            _ => throw new System.IO.InvalidDataException(
                $"V96 unknown record layout {layout} for {count} ticks")
        };

        // The count is widened to long so a huge declared count cannot overflow; for example 1,000
        // layout 2 ticks need exactly 28 + 20,000 = 20,028 bytes, with no trailing bytes allowed.
        long expectedSize = V96HeaderSize + (long)count * recordSize;
        if (count < 0 || d.Length != expectedSize)
            throw new System.IO.InvalidDataException(
                $"V96 size {d.Length} != {expectedSize} for {count} ticks");

        long hourMs = BinaryPrimitives.ReadInt64BigEndian(d[12..]);
        var ticks = new MwTick[count];
        for (int i = 0; i < count; i++)
        {
            // The total size was checked against count times recordSize above, so this slice and
            // its int arithmetic stay inside the data.
            var record = d.Slice(V96HeaderSize + i * recordSize, recordSize);
            int offsetMs = BinaryPrimitives.ReadInt32BigEndian(record);
            CheckOffset(offsetMs, i);
            int size = BinaryPrimitives.ReadInt32BigEndian(record[4..]);
            float price = BinaryPrimitives.ReadSingleBigEndian(record[8..]);
            float ask = BinaryPrimitives.ReadSingleBigEndian(record[12..]);
            int bidSize = 0, askSize = 0;
            float bid;
            if (layout == 1)
            {
                askSize = BinaryPrimitives.ReadInt32BigEndian(record[16..]);
                bid = BinaryPrimitives.ReadSingleBigEndian(record[20..]);
                bidSize = BinaryPrimitives.ReadInt32BigEndian(record[24..]);
            }
            else
            {
                bid = BinaryPrimitives.ReadSingleBigEndian(record[16..]);
            }

            // The offset was checked to lie inside the hour, so the tick time falls in [hourMs,
            // hourMs + 3,600,000).
            ticks[i] = new MwTick(hourMs + offsetMs, price, size, bid, ask, bidSize, askSize,
                InferSide(price, bid, ask));
        }

        // For an empty file the header's last tick time must equal the hour start.
        long lastTime = BinaryPrimitives.ReadInt64BigEndian(d[20..]);
        if (lastTime != (count > 0 ? ticks[^1].TimeMs : hourMs))
            throw new System.IO.InvalidDataException(
                $"V96 header last tick {lastTime} differs from the records");

        return new MwTickFile(MwTickFormat.V96, hourMs, ticks);
    }

    // QSHF98: u32 magic, one byte, i32 record count, i64 hour start, i64 hour end,
    // i64 first tick time, i64 last tick time, u16 fieldCount,
    // then fieldCount x (u16 fieldID, u16 byteLength), then count x recordSize records.
    private static MwTickFile ReadV98(ReadOnlySpan<byte> d)
    {
        // A file with no ticks ends before the field table; all its header times equal the hour start.
        if (d.Length == 41 && BinaryPrimitives.ReadInt32BigEndian(d[5..]) == 0)
        {
            long hour = BinaryPrimitives.ReadInt64BigEndian(d[9..]);
            // Checks the hour end, first and last tick times at offsets 17, 25 and 33, so an empty
            // file must claim a zero length hour end here, unlike the check below for files with
            // ticks.
            for (int i = 17; i < 41; i += 8)
                if (BinaryPrimitives.ReadInt64BigEndian(d[i..]) != hour)
                    throw new System.IO.InvalidDataException("V98 empty hour with inconsistent header times");
            return new MwTickFile(MwTickFormat.V98, hour, []);
        }

        if (d.Length < 43)
            throw new System.IO.InvalidDataException("V98 header truncated");

        int recordCount = BinaryPrimitives.ReadInt32BigEndian(d[5..]);
        long hourStartMs = BinaryPrimitives.ReadInt64BigEndian(d[9..]);
        int fieldCount = BinaryPrimitives.ReadUInt16BigEndian(d[41..]);
        // Each field table entry is 4 bytes, id then length; for example 8 fields end the table at
        // 43 + 32 = 75.
        int fieldsEndOffset = 43 + fieldCount * 4;
        if (recordCount < 0 || d.Length < fieldsEndOffset)
            throw new System.IO.InvalidDataException("V98 field table truncated");

        var fields = new Dictionary<ushort, (int Offset, int Len)>();
        int recordSize = 0;
        for (int i = 0; i < fieldCount; i++)
        {
            ushort id = BinaryPrimitives.ReadUInt16BigEndian(d[(43 + i * 4)..]);
            ushort len = BinaryPrimitives.ReadUInt16BigEndian(d[(45 + i * 4)..]);
            // Offsets are assigned in table order, so a field's position in the record is the sum
            // of the lengths listed before it; fields with unknown ids still take up their bytes.
            if (!fields.TryAdd(id, (recordSize, len)))
                throw new System.IO.InvalidDataException($"V98 duplicate field {id}");
            recordSize += len;
        }

        // Fields every record must carry, with their byte lengths.
        (ushort Id, int Len)[] required =
        [
            (FOffset, 4), (FPrice, 4), (FSize, 4), (FSide, 1), (FBid, 4), (FAsk, 4)
        ];
        foreach (var (id, len) in required)
            if (!fields.TryGetValue(id, out var info) || info.Len != len)
                throw new System.IO.InvalidDataException($"V98 field {id} missing or not {len} bytes");
        foreach (ushort id in (ushort[])[FBidSize, FAskSize])
            if (fields.TryGetValue(id, out var info) && info.Len != 4)
                throw new System.IO.InvalidDataException($"V98 field {id} is not 4 bytes");
        // Book sizes are read only when both are present; a file with one of them reports 0 for
        // both.
        bool hasDepth = fields.ContainsKey(FBidSize) && fields.ContainsKey(FAskSize);

        // Bytes between the field table and the records are skipped; they must be fewer than
        // one record.
        long available = d.Length - fieldsEndOffset - (long)recordCount * recordSize;
        // The record block is aligned to the end of the file, so any short gap after the field
        // table is padding. With no records this check is skipped and any trailing bytes are
        // ignored.
        if (recordCount > 0 && (available < 0 || available >= recordSize))
            throw new System.IO.InvalidDataException(
                $"V98 size {d.Length} does not fit {recordCount} records of {recordSize} bytes");
        int recordsOffset = fieldsEndOffset + (int)Math.Max(available, 0);

        var ticks = new MwTick[recordCount];
        for (int i = 0; i < recordCount; i++)
        {
            var record = d.Slice(recordsOffset + i * recordSize, recordSize);
            // Every field read here was checked to exist with its expected length, so the slices
            // stay inside the record.
            int offsetMs = BinaryPrimitives.ReadInt32BigEndian(record[fields[FOffset].Offset..]);
            CheckOffset(offsetMs, i);
            // V98 stores the side explicitly, so no inference from the book is needed; only 0 and
            // 1 are accepted.
            byte sideByte = record[fields[FSide].Offset];
            ticks[i] = new MwTick(
                hourStartMs + offsetMs,
                BinaryPrimitives.ReadSingleBigEndian(record[fields[FPrice].Offset..]),
                BinaryPrimitives.ReadInt32BigEndian(record[fields[FSize].Offset..]),
                BinaryPrimitives.ReadSingleBigEndian(record[fields[FBid].Offset..]),
                BinaryPrimitives.ReadSingleBigEndian(record[fields[FAsk].Offset..]),
                hasDepth ? BinaryPrimitives.ReadInt32BigEndian(record[fields[FBidSize].Offset..]) : 0,
                hasDepth ? BinaryPrimitives.ReadInt32BigEndian(record[fields[FAskSize].Offset..]) : 0,
                sideByte switch
                {
                    0 => Aggressor.Sell,
                    1 => Aggressor.Buy,
                    _ => throw new System.IO.InvalidDataException($"Tick {i}: unknown side value {sideByte}")
                });
        }

        long headerEnd = BinaryPrimitives.ReadInt64BigEndian(d[17..]);
        // Unlike the empty case, a file with ticks must state an hour end exactly 3,600,000 ms
        // after its start.
        if (headerEnd != hourStartMs + HourMs)
            throw new System.IO.InvalidDataException("V98 header hour end is not one hour after its start");
        if (recordCount > 0)
        {
            long headerFirst = BinaryPrimitives.ReadInt64BigEndian(d[25..]);
            long headerLast = BinaryPrimitives.ReadInt64BigEndian(d[33..]);
            if (headerFirst != ticks[0].TimeMs || headerLast != ticks[^1].TimeMs)
                throw new System.IO.InvalidDataException("V98 header first/last tick differs from the records");
        }

        return new MwTickFile(MwTickFormat.V98, hourStartMs, ticks);
    }

    private static void CheckOffset(int offset, int index)
    {
        // Valid offsets are 0 through 3,599,999 ms; a tick at exactly the hour's end belongs to
        // the next file.
        if (offset < 0 || offset >= HourMs)
            throw new System.IO.InvalidDataException($"Tick {index}: offset {offset} ms is outside the hour");
    }

    /// <summary>Infers the aggressor from the trade price against the top of book, for formats that lack the side flag.</summary>
    public static Aggressor InferSide(float price, float bid, float ask)
    {
        // A zero or negative price counts as a missing side of the book and is not used.
        if (bid > 0 && ask > 0 && bid >= ask)
            return Aggressor.Unknown; // locked or crossed BBO gives no signal
        // Trading at or through the ask counts as a buy, at or through the bid as a sell; a trade
        // strictly between them stays Unknown.
        if (ask > 0 && price >= ask)
            return Aggressor.Buy;
        if (bid > 0 && price <= bid)
            return Aggressor.Sell;
        return Aggressor.Unknown;
    }

}
