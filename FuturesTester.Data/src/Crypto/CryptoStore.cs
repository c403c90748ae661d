/*
 * Keeps one venue's market data per symbol under a single root: minute bars in monthly files plus
 * a REST tail, mark-price minutes in monthly files plus a tail, one trade file per UTC day, and
 * one funding CSV. Each writer checks its rows first (inside the period, ascending, plausible) and
 * throws ArgumentException before anything is written, then hands parallel columns to
 * ColumnFile.Write with its own tag. The matching reader passes the same tag and column count to
 * ColumnFile.Read and rebuilds records by column position. A missing file reads as empty, or as
 * null for trades. Range readers walk months from the first of the start month and keep times from
 * the start day's midnight up to the midnight after the end day.
 */
using System.Globalization;
using System.Text;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/// <summary>
/// Сховище котирувань Binance USDⓈ-M,
/// `crypto/binance-um/` у корені даних.
/// </summary>
public sealed class CryptoStore
{
    /// <summary>
    /// Folder name placed under "crypto" in the data root, so Root is {dataRoot}/crypto/binance-um.
    /// </summary>
    public const string Venue = "binance-um";
    /// <summary>
    /// Each file kind has its own tag, and the reader of that kind passes the same tag back to
    /// ColumnFile.Read.
    /// </summary>
    private const string MinuteMagic = "FCM1";
    private const string TradeMagic = "FCT1";
    private const string MarkMagic = "FCK1";
    /// <summary>
    /// 24 × 60 × 60 × 1000. Used to find the end of a trade day, which equals the next UTC midnight
    /// because UTC days have no DST shifts.
    /// </summary>
    private const long DayMs = 86_400_000;
    /// <summary>One minute in milliseconds, the step of the minute files.</summary>
    public const long MsPerMinute = 60_000;

    /// <summary>Корінь сховища, `{datasets}/crypto/binance-um`.</summary>
    public string Root { get; }

    public CryptoStore(string dataRoot) => Root = Path.Combine(dataRoot, "crypto", Venue);

    /// <summary>
    /// Папка символу має бути безпечною на будь-якій файловій системі: A-Z0-9,
    /// інакше — hex з префіксом.
    /// </summary>
    public static string FolderOf(string symbol)
        => symbol.Length > 0 && symbol.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9')
            ? symbol
            : "u_" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(symbol)).ToLowerInvariant();

    /// <summary>
    /// Every path below goes through FolderOf, so a symbol with characters outside A-Z0-9 gets a
    /// prefixed hex folder rather than its raw text.
    /// </summary>
    public string SymbolDir(string symbol) => Path.Combine(Root, FolderOf(symbol));
    /// <summary>
    /// The year is padded to four digits and the month to two, so each month file name is ten
    /// characters with '-' at index 4. MinuteSpan filters on this shape, and rest-tail.m2 in the
    /// same folder does not match it.
    /// </summary>
    public string MinutesPath(string symbol, int year, int month)
        => Path.Combine(SymbolDir(symbol), "minutes", $"{year:D4}-{month:D2}.m2");
    /// <summary>
    /// Trade files are grouped into one folder per year, which is why TradeDays searches
    /// subfolders.
    /// </summary>
    public string TradesPath(string symbol, DateOnly day)
        => Path.Combine(SymbolDir(symbol), "trades", $"{day.Year:D4}", $"{day:yyyy-MM-dd}.t2");
    /// <summary>
    /// A single CSV per symbol holds every funding rate and is rewritten whole by WriteFunding.
    /// </summary>
    public string FundingPath(string symbol) => Path.Combine(SymbolDir(symbol), "funding.csv");
    public string ManifestPath(string symbol) => Path.Combine(SymbolDir(symbol), "manifest.json");

    /// <summary>День UTC для мілісекунд із UNIX-часу.</summary>
    public static DateOnly UtcDay(long ms) => DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime);
    /// <summary>Опівніч дня UTC у мілісекундах UNIX-часу.</summary>
    public static long DayStartMs(DateOnly day) => new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds();

    // ---- Хвилини ------------------------------------------------------------

    /// <summary>
    /// Записує місяць хвилин, перевіривши, що кожна хвилина належить цьому місяцю,
    /// йде по порядку й узгоджена.
    /// </summary>
    public void WriteMonth(string symbol, int year, int month, IReadOnlyList<CryptoBar> bars)
    {
        // Half-open month bounds, from the first of the month at midnight UTC to the first of the
        // next month. AddMonths(1) carries December over into January.
        var from = DayStartMs(new DateOnly(year, month, 1));
        var to = DayStartMs(new DateOnly(year, month, 1).AddMonths(1));
        // Every bar is checked before the file is written, so one bad bar leaves any existing file
        // untouched.
        for (var i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            // Rejects times outside the month and times off a minute boundary, e.g. 30,000 ms past
            // a minute fails the modulo.
            if (b.OpenTimeMs < from || b.OpenTimeMs >= to || b.OpenTimeMs % MsPerMinute != 0)
                throw new ArgumentException($"{symbol} {year}-{month:D2}: minute {b.OpenTimeMs} is not of this month");
            // Strictly increasing, so duplicate minutes are rejected as well as backward ones.
            if (i > 0 && b.OpenTimeMs <= bars[i - 1].OpenTimeMs)
                throw new ArgumentException($"{symbol} {year}-{month:D2}: minutes not in order");
            if (!b.IsConsistent)
                throw new ArgumentException($"{symbol} {year}-{month:D2}: inconsistent minute {b.OpenTimeMs}");
        }
        // Column order is time, open, high, low, close, volume, taker-buy volume, trades, with
        // header value 0. ReadMonth and ReadRestTail index columns in exactly this order.
        ColumnFile.Write(MinutesPath(symbol, year, month), MinuteMagic, 0,
        [
            [..bars.Select(b => b.OpenTimeMs)], [..bars.Select(b => b.Open)], [..bars.Select(b => b.High)],
            [..bars.Select(b => b.Low)], [..bars.Select(b => b.Close)], [..bars.Select(b => b.Volume)],
            [..bars.Select(b => b.TakerBuyVolume)], [..bars.Select(b => b.Trades)],
        ]);
    }

    /// <summary>Місяць; якщо файлу місяця немає — <c>[]</c>.</summary>
    public List<CryptoBar> ReadMonth(string symbol, int year, int month)
    {
        var path = MinutesPath(symbol, year, month);
        // A missing month yields no bars, so gaps in coverage simply read as nothing.
        if (!File.Exists(path)) return [];
        // Expects eight columns; the length of the time column gives the row count.
        var c = ColumnFile.Read(path, MinuteMagic, 8).Columns;
        var bars = new List<CryptoBar>(c[0].Length);
        for (var i = 0; i < c[0].Length; i++)
            bars.Add(new CryptoBar(c[0][i], c[1][i], c[2][i], c[3][i], c[4][i], c[5][i], c[6][i], c[7][i]));
        return bars;
    }

    /// <summary>
    /// REST-хвіст хвилин, що лягає поверх місяців; хвилини мають іти по порядку
    /// й бути узгодженими.
    /// </summary>
    public void WriteRestTail(string symbol, IReadOnlyList<CryptoBar> bars)
    {
        // Same checks as WriteMonth except there are no month bounds: any whole-minute times in
        // strictly ascending order.
        for (var i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            if (b.OpenTimeMs % MsPerMinute != 0 || (i > 0 && b.OpenTimeMs <= bars[i - 1].OpenTimeMs) || b.IsConsistent == false)
                throw new ArgumentException($"{symbol}: a minute of the tail {b.OpenTimeMs} out of order or inconsistent");
        }
        // Same tag and column layout as the month files, so ReadRestTail decodes it the same way
        // ReadMonth does.
        ColumnFile.Write(RestTailPath(symbol), MinuteMagic, 0,
        [
            [..bars.Select(b => b.OpenTimeMs)], [..bars.Select(b => b.Open)], [..bars.Select(b => b.High)],
            [..bars.Select(b => b.Low)], [..bars.Select(b => b.Close)], [..bars.Select(b => b.Volume)],
            [..bars.Select(b => b.TakerBuyVolume)], [..bars.Select(b => b.Trades)],
        ]);
    }
    public List<CryptoBar> ReadRestTail(string symbol)
    {
        // Mirrors ReadMonth for the tail file and returns an empty list when the file is absent.
        var path = RestTailPath(symbol);
        if (!File.Exists(path)) return [];
        var c = ColumnFile.Read(path, MinuteMagic, 8).Columns;
        var bars = new List<CryptoBar>(c[0].Length);
        for (var i = 0; i < c[0].Length; i++)
            bars.Add(new CryptoBar(c[0][i], c[1][i], c[2][i], c[3][i], c[4][i], c[5][i], c[6][i], c[7][i]));
        return bars;
    }
    /// <summary>
    /// The tail lives in the minutes folder next to the month files but has a name MinuteSpan's
    /// month filter skips.
    /// </summary>
    public string RestTailPath(string symbol) => Path.Combine(SymbolDir(symbol), "minutes", "rest-tail.m2");

    /// <summary>Хвилини за діапазон, по-порядку. Між місяцями й усередині — пропуски лишаються пропусками.</summary>
    public IEnumerable<CryptoBar> ReadMinutes(string symbol, DateOnly from, DateOnly to)
    {
        var lo = DayStartMs(from);
        // The upper bound is the midnight after `to`, so the end day is included; from == to
        // yields at most 1440 minutes.
        var hi = DayStartMs(to.AddDays(1));
        // Starts at the first of the start month, and m <= to keeps the month containing `to`.
        // Only month files are read here, not the REST tail. The iterator is lazy, so files are
        // opened as the caller enumerates.
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1))
            foreach (var b in ReadMonth(symbol, m.Year, m.Month))
                if (b.OpenTimeMs >= lo && b.OpenTimeMs < hi)
                    yield return b;
    }

        // ---- Марковські хвилини — бар, побудований із mark-price --------------

    public string MarkPath(string symbol, int year, int month) => Path.Combine(SymbolDir(symbol), "mark", $"{year:D4}-{month:D2}.m2");
    public string MarkTailPath(string symbol) => Path.Combine(SymbolDir(symbol), "mark", "rest-tail.m2");

    /// <summary>
    /// Bounds are computed as in WriteMonth, and CheckMark then applies the mark-specific rules.
    /// </summary>
    public void WriteMarkMonth(string symbol, int year, int month, IReadOnlyList<CryptoBar> bars)
    {
        var from = DayStartMs(new DateOnly(year, month, 1));
        var to = DayStartMs(new DateOnly(year, month, 1).AddMonths(1));
        CheckMark(symbol, bars, from, to);
        WriteMark(MarkPath(symbol, year, month), bars);
    }

    public List<CryptoBar> ReadMarkMonth(string symbol, int year, int month) => ReadMark(MarkPath(symbol, year, month));

    public void WriteMarkTail(string symbol, IReadOnlyList<CryptoBar> bars)
    {
        // MinValue and MaxValue bounds mean tail bars only need to be whole minutes, ascending and
        // plausible.
        CheckMark(symbol, bars, long.MinValue, long.MaxValue);
        WriteMark(MarkTailPath(symbol), bars);
    }
    public List<CryptoBar> ReadMarkTail(string symbol) => ReadMark(MarkTailPath(symbol));

    /// <summary>Mark-хвилини діапазону: місяці, а далі хвіст після останньої хвилини місяців.</summary>
    public List<CryptoBar> ReadMarkMinutes(string symbol, DateOnly from, DateOnly to)
    {
        var lo = DayStartMs(from);
        // Same inclusive end-day bound as ReadMinutes.
        var hi = DayStartMs(to.AddDays(1));
        var all = new List<CryptoBar>();
        for (var m = new DateOnly(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1))
            all.AddRange(ReadMarkMonth(symbol, m.Year, m.Month).Where(b => b.OpenTimeMs >= lo && b.OpenTimeMs < hi));
        // The last month bar kept after range filtering. When no month bar is in range this is
        // MinValue, so the whole in-range tail is used.
        var last = all.Count > 0 ? all[^1].OpenTimeMs : long.MinValue;
        // Tail bars are kept only if later than the months' last bar, so months win where both
        // overlap. For example, months ending at T and a tail from T-60000 to T+120000 add only
        // T+60000 and T+120000.
        all.AddRange(ReadMarkTail(symbol).Where(b => b.OpenTimeMs > last && b.OpenTimeMs >= lo && b.OpenTimeMs < hi));
        return all;
    }

    private static void CheckMark(string symbol, IReadOnlyList<CryptoBar> bars, long from, long to)
    {
        for (var i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            if (b.OpenTimeMs < from || b.OpenTimeMs >= to || b.OpenTimeMs % MsPerMinute != 0)
                throw new ArgumentException($"{symbol}: mark minute {b.OpenTimeMs} is not of this period");
            if (i > 0 && b.OpenTimeMs <= bars[i - 1].OpenTimeMs)
                throw new ArgumentException($"{symbol}: mark minutes not in order");
            // Mark bars need a positive low and zero volume, because the mark files store only
            // time and OHLC.
            if (b.Low <= 0 || !b.IsConsistent || b.Volume != 0)
                throw new ArgumentException($"{symbol}: inconsistent mark minute {b.OpenTimeMs}");
        }
    }

        private static void WriteMark(string path, IReadOnlyList<CryptoBar> bars)
        {
                // Five columns only: time, open, high, low, close.
                ColumnFile.Write(path, MarkMagic, 0,
                [
                        [..bars.Select(b => b.OpenTimeMs)], [..bars.Select(b => b.Open)], [..bars.Select(b => b.High)],
                        [..bars.Select(b => b.Low)], [..bars.Select(b => b.Close)],
                ]);
        }

    private static List<CryptoBar> ReadMark(string path)
    {
        if (!File.Exists(path)) return [];
        var c = ColumnFile.Read(path, MarkMagic, 5).Columns;
        var bars = new List<CryptoBar>(c[0].Length);
        for (var i = 0; i < c[0].Length; i++)
            bars.Add(new CryptoBar(c[0][i], c[1][i], c[2][i], c[3][i], c[4][i], 0, 0, 0));
        return bars;
    }

    // ---- Угоди ---------------------------------------------------------------

    /// <summary>Угоди дня з позначкою їхнього джерела.</summary>
    public void WriteTrades(string symbol, DateOnly day, TradeSource source, IReadOnlyList<CryptoTrade> trades)
    {
        // Half-open UTC day, from midnight to midnight plus DayMs.
        var (lo, hi) = (DayStartMs(day), DayStartMs(day) + DayMs);
        for (var i = 0; i < trades.Count; i++)
        {
            var t = trades[i];
            if (t.TimeMs < lo || t.TimeMs >= hi)
                throw new ArgumentException($"{symbol} {day}: trade at {t.TimeMs} is not of this day");
            // Non-decreasing, so several trades may share a timestamp, unlike minute bars.
            if (i > 0 && t.TimeMs < trades[i - 1].TimeMs)
                throw new ArgumentException($"{symbol} {day}: trades go back in time");
            if (t.Qty <= 0 || t.Price <= 0)
                throw new ArgumentException($"{symbol} {day}: impossible trade");
        }
        // The source enum is stored in the header value and the side as 1 or 0; ReadTrades checks
        // both on the way back.
        ColumnFile.Write(TradesPath(symbol, day), TradeMagic, (int)source,
        [
            [..trades.Select(t => t.TimeMs)], [..trades.Select(t => t.Price)],
            [..trades.Select(t => t.Qty)], [..trades.Select(t => t.BuyerIsMaker ? 1L : 0L)],
        ]);
    }

    /// <summary>Видаляє файл угод дня. Повертає, чи було що видаляти.</summary>
    public bool DeleteTrades(string symbol, DateOnly day)
    {
        var path = TradesPath(symbol, day);
        // Returns false rather than throwing when there is no file for that day.
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// Перший і останній день хвилин символу: від першої хвилини першого непорожнього
    /// місяця до найпізнішої хвилини останнього місяця чи REST-хвоста. Якщо непорожніх
    /// місяців немає — <c>null</c>.
    /// </summary>
    public (DateOnly First, DateOnly Last)? MinuteSpan(string symbol)
    {
        var dir = Path.Combine(SymbolDir(symbol), "minutes");
        if (!Directory.Exists(dir)) return null;
        // Keeps ten-character names with '-' at index 4. Zero padding makes the ordinal sort
        // chronological.
        var months = Directory.GetFiles(dir, "*.m2").Select(Path.GetFileName).OfType<string>()
            .Where(f => f.Length == 10 && f[4] == '-').Order(StringComparer.Ordinal).ToList();
        if (months.Count == 0) return null;
        // Months are read lazily from the oldest until one has bars, since a month file may hold
        // zero rows.
        var first = months.Select(f => ReadMonth(symbol, int.Parse(f[..4]), int.Parse(f[5..7]))).FirstOrDefault(b => b.Count > 0);
        // With no non-empty month the result is null, even if the REST tail has bars.
        if (first is null) return null;
        // Searches from the newest month. This cannot fail, because the check above proved at
        // least one month is non-empty.
        var last = Enumerable.Reverse(months).Select(f => ReadMonth(symbol, int.Parse(f[..4]), int.Parse(f[5..7]))).First(b => b.Count > 0);
        var tail = ReadRestTail(symbol);
        // The end is the later of the last month bar and the last tail bar. The tail never moves
        // the start.
        var end = Math.Max(last[^1].OpenTimeMs, tail.Count > 0 ? tail[^1].OpenTimeMs : long.MinValue);
        return (UtcDay(first[0].OpenTimeMs), UtcDay(end));
    }
    /// <summary>Дні, для яких є файл угод, навіть порожній.</summary>
    public List<DateOnly> TradeDays(string symbol)
    {
        var dir = Path.Combine(SymbolDir(symbol), "trades");
        if (!Directory.Exists(dir)) return [];
        // Recursive search through the year folders. Names that are not valid dates are dropped,
        // and empty files still count because only existence is checked.
        return Directory.GetFiles(dir, "????-??-??.t2", SearchOption.AllDirectories)
            .Select(f => DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateOnly?)null)
            .Where(d => d.HasValue).Select(d => d!.Value).Order().ToList();
    }
    /// <summary>Очищує тимчасову папку сховища. Повертає кількість видалених файлів.</summary>
    public int ClearTmp()
    {
        var dir = Path.Combine(Root, "tmp");
        if (!Directory.Exists(dir)) return 0;
        var n = 0;
        // Deletes top-level files only; subfolders are left in place.
        foreach (var f in Directory.GetFiles(dir)) { File.Delete(f); n++; }
        return n;
    }

    public (List<CryptoTrade> Trades, TradeSource Source)? ReadTrades(string symbol, DateOnly day)
    {
        var path = TradesPath(symbol, day);
        // A missing day gives null, while an existing file with zero rows gives an empty list.
        if (!File.Exists(path)) return null;
        var (c, source) = ColumnFile.Read(path, TradeMagic, 4);
        // The header value must be one of the two TradeSource values written by WriteTrades.
        if (source is not ((int)TradeSource.Aggregated or (int)TradeSource.Raw))
            throw new InvalidDataException($"{Path.GetFileName(path)}: unknown source {source}");
        var trades = new List<CryptoTrade>(c[0].Length);
        for (var i = 0; i < c[0].Length; i++)
        {
            // The side column must be exactly 0 or 1; any other value throws InvalidDataException.
            if (c[3][i] is not (0 or 1)) throw new InvalidDataException($"{Path.GetFileName(path)}: side {c[3][i]}");
            trades.Add(new CryptoTrade(c[0][i], c[1][i], c[2][i], c[3][i] == 1));
        }
        return (trades, (TradeSource)source);
    }

    // ---- Funding -------------------------------------------------------------

        public void WriteFunding(string symbol, IEnumerable<FundingRate> rates)
    {
        // Duplicate times keep the last rate in input order, then sort by time. Given two rates
        // for the same time, the second one is written.
        var unique = rates.GroupBy(r => r.TimeMs).Select(g => g.Last()).OrderBy(r => r.TimeMs).ToList();
        // ReadFunding requires this exact header as the first line.
        var csv = new StringBuilder("time_ms,interval_hours,rate\n");
        foreach (var r in unique)
            csv.Append(r.TimeMs).Append(',').Append(r.IntervalHours).Append(',').Append(r.Rate.ToString(CultureInfo.InvariantCulture)).Append('\n');
        WriteText(FundingPath(symbol), csv.ToString());
    }

    public List<FundingRate> ReadFunding(string symbol)
    {
        var path = FundingPath(symbol);
                if (!File.Exists(path)) return [];
        var lines = AtomicFile.ReadAllLines(path);
        // A file that is empty or has any other first line is rejected outright rather than read
        // as zero rates.
        if (lines.Length == 0 || lines[0] != "time_ms,interval_hours,rate")
            throw new InvalidDataException($"{path}: not a funding file");
        return lines.Skip(1).Select((l, i) =>
        {
            var f = l.Split(',');
            // Each row needs exactly three fields. The rate allows only a sign and a decimal
            // point, so exponents and thousands separators fail.
            if (f.Length != 3 || !long.TryParse(f[0], out var t) || !int.TryParse(f[1], out var h)
                || !decimal.TryParse(f[2], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate))
                throw new InvalidDataException($"{path}, line {i + 2}: «{l}»");
            return new FundingRate(t, h, rate);
        }).ToList();
    }

    /// <summary>
    /// All text writes go through AtomicFile, the same helper ReadFunding reads with.
    /// </summary>
    internal static void WriteText(string path, string text) => AtomicFile.WriteText(path, text);
}
