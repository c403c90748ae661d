/*
 * Imports one futures symbol from a zipped-file archive into a local store: one-minute bars,
 * mark-price bars, funding rates and per-day trades. Each import lists the archive and skips
 * objects whose manifest entry has the same tag and parser version. It downloads the rest through
 * Fetch, parses and checks them, and writes the store. It records each object's status in the
 * symbol's manifest, which is saved after each unit so an interrupted run resumes. Mark, funding
 * and trades need stored minutes first and stay within them. Trades are checked against minutes
 * and pass a midnight tail from one day to the next. Holes and the part after the archive are
 * asked of the exchange's REST endpoints.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FuturesTester.Data.Crypto;

/// <summary>
/// Одна монета из архива Binance в ряды: минутки, сделки, маркировка, финансирование.
/// Каждый вид проверяется, и сделки сверяются с минутками.
/// Прогон возобновляемый: что уже стоит с той же меткой и той же версии разбора, не
/// трогается.
/// </summary>
public sealed class CryptoImporter
{
    private readonly BinanceArchive _archive;
    private readonly CryptoStore _store;
    /// <summary>
    /// Optional time source. When it is null, Now falls back to the system UTC clock. Every
    /// "today", closed-minute bound and journal stamp comes from Now, so a test can pin the whole
    /// import to one moment.
    /// </summary>
    private readonly Func<DateTime>? _clock;

    /// <summary>
    /// Mark stamps this number into each manifest entry it touches. UpToDate and Fetch's
    /// unchanged-content shortcut both require an equal number. Raising it therefore makes every
    /// stored file count as out of date, and each one is downloaded and parsed again on the next
    /// run.
    /// </summary>
    public const int ParserVersion = 1;

    /// <summary>Биржа, у которой добираются дыры и хвосты после архива.</summary>
    public const string RestBase = "https://fapi.binance.com";

    /// <summary>
    /// Space budget and free-disk floor. Fetch consults them before every download and refuses the
    /// file, with a problem, when either would be crossed.
    /// </summary>
    private readonly CryptoLimits _limits;
    /// <summary>
    /// Bytes the store occupies. It is null until the first Fetch computes it and is recomputed by
    /// Stored after each accepted file. The field belongs to the instance, so one importer carries
    /// the count across symbols and calls.
    /// </summary>
    private long? _used;
    /// <summary>
    /// Set when a REST mark request fails in a way MeansDown counts as an outage. After that,
    /// FillMarkFromExchange and ImportMarkAsync ask no more mark holes or mark tails. Nothing in
    /// this class clears it, so it lasts for the life of the importer.
    /// </summary>
    private bool _exchangeDown;
    /// <summary>
    /// Cache for UsedBytes: the summed size of every file outside _othersFor's directory. It is
    /// dropped whenever UsedBytes is called for a different symbol.
    /// </summary>
    private long? _othersBytes;
    private string? _othersFor;

    /// <summary>
    /// Caps how many separate hole ranges of one mark file are requested from the exchange. Further
    /// ranges stay holes and get one journal line.
    /// </summary>
    public const int MaxMarkHolesAsked = 100;

    /// <summary>
    /// Consecutive failed downloads across every Fetch on this instance. A successful download
    /// resets it to zero, and Halt stops work once it reaches FailuresInRow.
    /// </summary>
    private int _failedInRow;
    /// <summary>
    /// Ensures the network-halt problem is added once per importer, to the first report that hits
    /// the limit; later reports only get Interrupted set.
    /// </summary>
    private bool _haltSaid;

    /// <summary>
    /// Halt gives up after three downloads in a row have failed. A live symbol whose last archive
    /// unit ends more than three days before today gets a lag problem. For example, a unit ending
    /// (exclusive) on day D is reported when today is D+4, because D is earlier than today minus
    /// three.
    /// </summary>
    public const int FailuresInRow = 3;
    public const int ArchiveLagDays = 3;

    private DateTime Now => _clock?.Invoke() ?? DateTime.UtcNow;

    public CryptoImporter(BinanceArchive archive, CryptoStore store,
                          CryptoLimits? limits = null, Func<DateTime>? clock = null)
    {
        _archive = archive;
        _store = store;
        _clock = clock;
        _limits = limits ?? new CryptoLimits();
    }

    /// <summary>
    /// Called before each unit with a kind label, the unit index, the unit count and the unit's
    /// first day. It is init-only, so it is set once when the importer is created.
    /// </summary>
    public Action<string, int, int, DateOnly>? Progress { get; init; }

    // ------------------------------------------------------------- ключи

    public static string KlinesPrefix(string symbol, bool monthly) =>
        $"data/futures/um/{(monthly ? "monthly" : "daily")}/klines/{symbol}/1m/";

    public static string AggPrefix(string symbol) =>
        $"data/futures/um/daily/aggTrades/{symbol}/";

    public static string RawPrefix(string symbol) =>
        $"data/futures/um/daily/trades/{symbol}/";

    /// <summary>
    /// Builds the object key of one day's raw-trade zip from the prefix, the symbol, "-trades-",
    /// the day as yyyy-MM-dd and ".zip". The manifest is indexed by exactly these keys, so a day's
    /// entry can be found without a listing.
    /// </summary>
    public static string RawKey(string symbol, DateOnly day) =>
        RawPrefix(symbol) + symbol + "-trades-" + day.ToString("yyyy-MM-dd") + ".zip";

    /// <summary>
    /// Same shape for aggregated trades. Every trade day, whether its trades came from the
    /// aggregated or the raw file, is remembered in the manifest under this key, and TailBefore,
    /// StoredTailBefore and RecheckTrades look the previous day up here.
    /// </summary>
    public static string AggKey(string symbol, DateOnly day) =>
        AggPrefix(symbol) + symbol + "-aggTrades-" + day.ToString("yyyy-MM-dd") + ".zip";

    public static string FundingPrefix(string symbol) =>
        $"data/futures/um/monthly/fundingRate/{symbol}/";

    public static string MarkPrefix(string symbol, bool monthly) =>
        $"data/futures/um/{(monthly ? "monthly" : "daily")}/markPriceKlines/{symbol}/1m/";

    /// <summary>
    /// All times in this class are Unix milliseconds in UTC. These constants step through minutes
    /// and cut day and hour windows.
    /// </summary>
    private const long MinuteMs = 60_000L;
    private const long Day = 86_400_000L;
    private const long Hour = 3_600_000L;

    // ============================================================== минутки

    public async Task<CryptoImportReport> ImportMinutesAsync(string symbol, bool delisted,
        CancellationToken ct = default)
    {
        var rep = new CryptoImportReport(symbol);
        var man = SymbolManifest.Load(_store.ManifestPath(symbol), symbol);

        // Lists monthly and daily kline zips. Periods turns each file name into a date (a month
        // becomes its first day) and sorts them. A name that does not fit the pattern becomes a
        // problem and is left out.
        var months = Periods(await _archive.ListAsync(KlinesPrefix(symbol, true), ct),
            new Regex("^" + Regex.Escape(symbol) + @"-1m-(\d{4}-\d{2})\.zip$"), "yyyy-MM", rep);
        var days = Periods(await _archive.ListAsync(KlinesPrefix(symbol, false), ct),
            new Regex("^" + Regex.Escape(symbol) + @"-1m-(\d{4}-\d{2}-\d{2})\.zip$"), "yyyy-MM-dd", rep);

        // Где есть и месяц, и дни, берётся месяц.
        var withMonth = months.Select(m => (m.Item2.Year, m.Item2.Month)).ToHashSet();
        // Each unit covers a half-open span of days [from, to): a month file runs from the first
        // of its month to the first of the next, and a day file covers one day. Day files of
        // months that have a month file are dropped, and the list is sorted by start, so
        // consecutive units should abut.
        var units = months.Select(m => (obj: m.Item1, from: m.Item2, to: m.Item2.AddMonths(1), monthly: true))
            .Concat(days.Where(d => !withMonth.Contains((d.Item2.Year, d.Item2.Month)))
                .Select(d => (obj: d.Item1, from: d.Item2, to: d.Item2.AddDays(1), monthly: false)))
            .OrderBy(u => u.from).ToList();

        // With nothing in the archive, the import returns before loading or saving anything beyond
        // the report and the journal.
        if (units.Count == 0)
        {
            rep.Problems.Add(symbol + ": в архиве нет минуток");
            Journal(symbol, rep, "minutes"); return rep;
        }
        // A unit that does not start where the previous one ended leaves a gap. The gap is
        // reported inclusively: if the previous unit ends at day 10 (exclusive) and the next
        // starts at day 13, days 10 to 12 are named.
        for (var i = 1; i < units.Count; i++)
            if (units[i].from != units[i - 1].to)
                rep.Problems.Add($"{symbol}: в архиве нет минуток с {units[i - 1].to:yyyy-MM-dd}" +
                    $" по {units[i].from.AddDays(-1):yyyy-MM-dd}");

        var tradeDay = DateOnly.FromDateTime(Now);
        // Монета жива, а минутки в архиве давно кончились: архив отстал или монету не торгуют.
        if (!delisted && units[^1].to < tradeDay.AddDays(-ArchiveLagDays))
            rep.Problems.Add($"{symbol}: в архиве нет минуток после {units[^1].to.AddDays(-1):yyyy-MM-dd} —" +
                             $" архив отстаёт больше {ArchiveLagDays} дн. или монета не торгуется");

        // Bars taken from the exchange after the archive ran out on an earlier run. The loop
        // compares them with any archive unit that now covers their minutes.
        var restTail = _store.ReadRestTail(symbol);

        for (var i = 0; i < units.Count; i++)
        {
            var (obj, from, to, isMonth) = units[i];
            Progress?.Invoke("минутки", i, units.Count, from);

            // The manifest already has this object stored with the same tag and parser version, so
            // nothing is downloaded.
            if (UpToDate(man, obj)) { rep.FilesUpToDate++; continue; }

            var got = await Fetch(obj, man, rep, ct);
            // Anything but fresh content (unchanged, missing, failed or refused) skips the unit.
            // Halt then decides whether the whole loop must stop because the budget is exhausted
            // or too many downloads failed in a row.
            if (got.Kind != Got.New) { if (Halt(rep)) break; continue; }

            // Collects the decimal places seen in prices and quantities. Note folds them into the
            // manifest's maxima only after the file parsed.
            var facts = new CsvFacts();
            List<CryptoBar> bars;
            try
            {
                // The temporary zip belongs to this method once Fetch returns it. The finally
                // block deletes it on every path, including a parse failure. After a refusal the
                // manifest is saved at once so the verdict persists even if a later unit throws.
                using var stream = File.OpenRead(got.Path!);
                bars = BinanceCsv.ReadKlines(stream, obj.Key, facts);
            }
            catch (InvalidDataException e)
            {
                Refuse(man, obj, got.Sha, rep, e.Message);
                man.Save(_store.ManifestPath(symbol));
                continue;
            }
            finally { File.Delete(got.Path!); }
            Note(man, facts);

            // The unit's window in milliseconds, [lo, hi). Trimming it to the first and last bar
            // keeps a listing or delisting day from reading as a hole at its start or end.
            var lo = CryptoStore.DayStartMs(from);
            var hi = CryptoStore.DayStartMs(to);
            // Первый сегмент монеты читается с его первой строки.
            if (i == 0 && bars.Count > 0) lo = Math.Max(lo, bars[0].OpenTimeMs);

            // Последний сегмент снятой монеты кончается на её последней минутке.
            if (i == units.Count - 1 && delisted && bars.Count > 0) hi = Math.Min(hi, bars[^1].OpenTimeMs + MinuteMs);

            // A file with no rows is refused as empty. Otherwise Completeness lists what is wrong
            // with the bars inside [lo, hi), and an empty list means the unit is whole.
            var problems = bars.Count == 0
                ? new List<string> { "пустой файл" }
                : CryptoChecks.Completeness(bars, lo, hi);

            // Дыры месячного файла доливаются из дневных файлов тех же дней.
            var marks = new List<(ArchiveObject, string)>();

            // Only a month file with some rows is patched from day files. FillFromDays returns
            // null when any needed day cannot be had or disagrees with the month. In that case the
            // original problems stand and the month is refused below.
            if (problems.Count > 0 && isMonth && bars.Count > 0)
            {
                var filled = await FillFromDays(bars, lo, hi, days, man, rep, ct);
                if (filled != null)
                {
                    rep.Journal.Add($"{obj.Key}: в месячном файле не было {filled.Value.days} дн. — взяты из дневных файлов");
                    bars = filled.Value.bars; marks = filled.Value.marks;
                    problems = CryptoChecks.Completeness(bars, lo, hi);
                }
            }

            // Refusing before WriteMonth leaves the stored month exactly as it was.
            if (problems.Count > 0)
            {
                Refuse(man, obj, got.Sha, rep, string.Join("; ", problems));
                man.Save(_store.ManifestPath(symbol)); continue;
            }

            // The month currently stored for this unit. A day unit reads the whole month that
            // contains its day.
            var old = _store.ReadMonth(symbol, from.Year, from.Month);
            man.Files.TryGetValue(obj.Key, out var stored);
            // True when the manifest already holds this very key as stored with a hash, that is,
            // the archive re-uploaded a month that was accepted before.
            var sameFile = stored?.Status == "stored" && stored.Sha256 != null;

            List<CryptoBar> next;
            if (isMonth)
            {
                // Месяц, впервые ложащийся поверх сохранённых дней, обязан совпасть с ними.
                var fromDayFiles = DaysOfDayFiles(symbol, man, from);
                // Only stored minutes of days that came from stored day files are compared. The
                // month must reproduce them, otherwise it is refused and the stored days stay.
                if (!sameFile && fromDayFiles.Count > 0 && old.Count > 0)
                {
                    var touching = old.Where(b => fromDayFiles.Contains(CryptoStore.UtcDay(b.OpenTimeMs))).ToList();
                    var issues = CryptoChecks.MonthEqualsDays(bars, touching);
                    if (issues.Count > 0)
                    {
                        Refuse(man, obj, got.Sha, rep, "месяц против сохранённых дней: " + string.Join("; ", issues));
                        man.Save(_store.ManifestPath(symbol)); continue;
                    }
                }
                else if (sameFile && old.Count > 0)
                    rep.Journal.Add($"{obj.Key} перезалит: {Short(stored!.Sha256!)} → {Short(got.Sha!)}, минут отличается {bars.Except(old).Count()}");
                // A month file replaces the whole stored month.
                next = bars;
            }
            else
            {
                // День заменяет в месяце только свои минутки.
                next = old.Where(b => b.OpenTimeMs < lo || b.OpenTimeMs >= hi)
                    .Concat(bars).OrderBy(b => b.OpenTimeMs).ToList();
            }
            // Дни, чьи минутки изменились: их сохранённые сделки перепроверяются.
            var changed = ChangedDays(old, next, lo, hi);
            _store.WriteMonth(symbol, from.Year, from.Month, next);

            // Хвост биржи, ранее взятый после архива, сверяется с тем, что теперь пришло в архиве.
            var added = restTail.Where(b => b.OpenTimeMs >= lo && b.OpenTimeMs < hi).ToList();
            if (added.Count > 0)
            {
                var novel = bars.ToDictionary(b => b.OpenTimeMs);
                var differ = added.Count(b => !novel.TryGetValue(b.OpenTimeMs, out var seen) || seen != b);
                rep.Journal.Add($"{obj.Key}: минутки биржи против архива — {added.Count} сверено, отличается {differ}");
            }

            // The object is marked stored only after its month is written. Day files used to patch
            // a month are marked in the same way, and only when that month was accepted.
            Stored(man, obj, got.Sha!, rep);
            // Дневные файлы, которыми дополнен месяц, помечаются сохранёнными.
            foreach (var (dayObj, sha) in marks)
            {
                Stored(man, dayObj, sha, rep);
            }

            // Runs after WriteMonth, so the recheck reads the new minutes. Its manifest changes
            // are saved on the next line.
            RecheckTrades(symbol, changed, man, rep);
            man.Save(_store.ManifestPath(symbol));
        }

        // Saves again so that tag updates from unchanged files, and the state at a Halt break,
        // persist.
        man.Save(_store.ManifestPath(symbol));
        // Для живой монеты минутки после архива берутся у биржи.
        if (!delisted && !rep.Stopped && !rep.Interrupted) await RefreshRestTail(symbol, rep, ct);
        Journal(symbol, rep, "minutes");
        return rep;
    }

    private static HashSet<DateOnly> DaysOfDayFiles(string symbol, SymbolManifest man, DateOnly month)
    {
        // Prefix of the day-file keys of one month, ending in "yyyy-MM-". Only stored entries
        // under it count.
        var prefix = KlinesPrefix(symbol, false) + symbol + "-1m-" + month.ToString("yyyy-MM") + "-";
        var set = new HashSet<DateOnly>();
        foreach (var entry in man.Files.Values)
        {
            if (entry.Status != "stored" || !entry.Key.StartsWith(prefix, StringComparison.Ordinal) || entry.Key.Length <= 14)
                continue;
            // Drops ".zip" and parses the last ten characters as the day. Keys whose tail does not
            // parse are skipped.
            var stem = entry.Key[..^4]; if (DateOnly.TryParseExact(stem[^10..], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) set.Add(day);
        }
        return set;
    }

    /// <summary>Дни диапазона, чьи прежние минутки отличаются от новых.</summary>
    private static List<DateOnly> ChangedDays(List<CryptoBar> before, List<CryptoBar> after, long lo, long hi)
    {
        // Both sides are cut to [lo, hi) and grouped by UTC day. A day counts as changed when it
        // had bars before and now has none, or has a different sequence. Days present only in the
        // new bars are not returned. The result is sorted.
        var beforeByDay = before.Where(b => b.OpenTimeMs >= lo && b.OpenTimeMs < hi)
            .GroupBy(b => CryptoStore.UtcDay(b.OpenTimeMs))
            .ToDictionary(g => g.Key, g => g.ToList());
        var afterByDay = after.Where(b => b.OpenTimeMs >= lo && b.OpenTimeMs < hi)
            .GroupBy(b => CryptoStore.UtcDay(b.OpenTimeMs))
            .ToDictionary(g => g.Key, g => g.ToList());

        return beforeByDay.Where(d => !afterByDay.TryGetValue(d.Key, out var now) || !now.SequenceEqual(d.Value)).Select(d => d.Key).Order().ToList();
    }

    /// <summary>
    /// Перепроверяет сохранённые сделки дней, чьи минутки перезаписаны; несходящиеся
    /// убираются, и день помечается для повторной загрузки.
    /// </summary>
    private void RecheckTrades(string symbol, List<DateOnly> days, SymbolManifest man, CryptoImportReport rep)
    {
        foreach (var day in days)
        {
            // Days without stored trades have nothing to recheck.
            var trades = _store.ReadTrades(symbol, day);
            if (trades == null) continue;

            // The window is clamped to the first and last stored minute, as ImportTradesAsync does
            // when it accepts a day, so the same minutes are compared again.
            var (first, last) = MinutesBounds(symbol);
            var lo = Math.Max(CryptoStore.DayStartMs(day), first!.Value);
            var hi = Math.Min(CryptoStore.DayStartMs(day) + Day, last!.Value + MinuteMs);
            var bars = _store.ReadMinutes(symbol, day, day)
                .Where(b => b.OpenTimeMs >= lo && b.OpenTimeMs < hi).ToList();

            List<string> issues;
            try
            {
                // Raw trades are checked minute by minute. Aggregated trades also need the
                // previous day's midnight tail, which StoredTailBefore takes from the manifest or
                // the store.
                issues = trades.Value.Source == TradeSource.Raw
                    ? CryptoChecks.RawTradesMatchMinutes(bars, trades.Value.Trades)
                    : CryptoChecks.AggTradesMatchMinutes(lo, hi, bars, trades.Value.Trades,
                            StoredTailBefore(symbol, day, man, first!.Value))
                        .Problems.ToList();
            }
            catch (Exception e) when (e is ArgumentException or OverflowException) { issues = new() { e.Message }; }

            if (issues.Count == 0)
            {
                rep.Journal.Add($"{symbol} {day:yyyy-MM-dd}: минутки перезалиты — сохранённые сделки сверены, сходятся");
                continue;
            }

            // Deleting the trades and setting the aggregated entry to "problem" with its tail
            // cleared makes UpToDate fail. ImportTradesAsync then downloads the day again on its
            // next run. Raw-sourced days are remembered under the same aggregated key, so they are
            // covered too.
            _store.DeleteTrades(symbol, day);
            var why = "сохранённые сделки не сходятся с перезалитыми минутками (" + string.Join("; ", issues)
                      + ") — убраны, день загрузить заново";
            if (man.Files.TryGetValue(AggKey(symbol, day), out var entry))
            {
                entry.Status = "problem";
                entry.Error = why;
                Clear(entry);
            }
            rep.Problems.Add($"{symbol} {day:yyyy-MM-dd}: {why}");
        }
    }

    private MidnightTail StoredTailBefore(string symbol, DateOnly day, SymbolManifest man, long firstMinute)
    {
        // The first day of the series has no predecessor in the series.
        if (day <= CryptoStore.UtcDay(firstMinute)) return MidnightTail.Nothing;

        var prev = day.AddDays(-1);
        // A stored entry with a source carries the exact tail, including its carry, written by
        // Remember.
        if (man.Files.TryGetValue(AggKey(symbol, prev), out var e)
            && e != null && e.Status == "stored" && e.Source != null)
            return TailOf(e);

        var stored = _store.ReadTrades(symbol, prev);
        // Otherwise only the last stored aggregated trade can serve as the tail, with no carry.
        // Raw trades or an empty day give no tail.
        return stored is { Source: TradeSource.Aggregated } && stored.Value.Trades is { Count: > 0 }
            ? MidnightTail.RowOnly(stored.Value.Trades[^1])
            : MidnightTail.Nothing;
    }

    /// <summary>
    /// Дополняет месячный файл минуток дневными файлами дней, где в нём дыры. Null, если
    /// хоть один нужный день не взять или он не сходится с месяцем.
    /// </summary>
    private async Task<(List<CryptoBar> bars, int days, List<(ArchiveObject obj, string sha)> marks)?> FillFromDays(
        List<CryptoBar> bars, long lo, long hi,
        List<(ArchiveObject, DateOnly)> days, SymbolManifest man, CryptoImportReport rep, CancellationToken ct)
    {
        // Every minute of [lo, hi) is stepped through. Each day that has at least one missing
        // minute is wanted once, in order.
        var have = bars.Select(b => b.OpenTimeMs).ToHashSet();
        var wanted = new SortedSet<DateOnly>();
        for (var t = lo; t < hi; t += MinuteMs)
            if (!have.Contains(t)) wanted.Add(CryptoStore.UtcDay(t));

        var merged = bars.ToDictionary(b => b.OpenTimeMs);
        var addedFiles = new List<(ArchiveObject obj, string sha)>();
        foreach (var day in wanted)
        {
            // A default tuple has a null object, meaning the listing has no day file for that day,
            // and then the whole fill fails.
            var entry = days.FirstOrDefault(d => d.Item2 == day);
            if (entry.Item1 == null) return null;

            // Forced, so an already stored day file is still returned as new content. Any other
            // outcome ends the fill with null.
            var got = await Fetch(entry.Item1, man, rep, ct, true);
            if (got.Kind != Got.New) return null;

            List<CryptoBar> dayBars;
            try
            {
                using var s = File.OpenRead(got.Path!);
                dayBars = BinanceCsv.ReadKlines(s, entry.Item1.Key);
            }
            catch (InvalidDataException) { return null; }
            finally { File.Delete(got.Path!); }

            // The day is judged only inside the month's window. A first or last partial day is
            // therefore not faulted for minutes outside it.
            var dayLo = Math.Max(lo, CryptoStore.DayStartMs(day));
            var dayHi = Math.Min(hi, CryptoStore.DayStartMs(day) + Day);
            if (CryptoChecks.Completeness(dayBars, dayLo, dayHi).Count > 0) return null;

            foreach (var b in dayBars)
            {
                // Where month and day both have a minute, the bars must be equal, otherwise the
                // fill is abandoned. Otherwise the day's bar fills the slot.
                if (merged.TryGetValue(b.OpenTimeMs, out var seen) && seen != b) return null;
                merged[b.OpenTimeMs] = b;
            }

            // The day files are returned rather than marked here. The caller marks them stored
            // only after the patched month is accepted.
            addedFiles.Add((entry.Item1, got.Sha!));
        }

        var all = merged.Values.OrderBy(b => b.OpenTimeMs).ToList();
        return (all, wanted.Count, addedFiles);
    }

    private async Task RefreshRestTail(string symbol, CryptoImportReport rep, CancellationToken ct)
    {
        // With no stored minutes there is no point to continue from.
        var last = LastStoredMinute(symbol);
        if (last == null) return;

        // Берутся только закрытые минутки.
        var from = last.Value + MinuteMs;
        // Now floored to a whole minute. For example, 12:34:56.789 becomes 12:34:00.000. A bar
        // opening at that time is still forming, so only bars opening earlier are kept.
        var closed = new DateTimeOffset(Now).ToUnixTimeMilliseconds() / MinuteMs * MinuteMs;
        var tail = new List<CryptoBar>();

        while (from < closed)
        {
            // Requests up to 1500 one-minute bars starting at from, and pages forward until
            // nothing new comes back.
            var url = $"{RestBase}/fapi/v1/klines?symbol={Uri.EscapeDataString(symbol)}" +
                      $"&interval=1m&startTime={from}&limit=1500";
            List<CryptoBar> bars;
            // Any failure except cancellation ends the refresh with a journal line. Nothing is
            // written, so the previous tail file stays.
            try { bars = ParseRestKlines(await _archive.GetTextAsync(url, ct)); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                rep.Journal.Add("минутки биржи после архива не получены: " + e.Message);
                return;
            }

            // Bars outside [from, closed) are dropped. An empty page ends the loop, and otherwise
            // the next request starts one minute after the last bar.
            bars = bars.Where(b => b.OpenTimeMs >= from && b.OpenTimeMs < closed).ToList();
            if (bars.Count == 0) break;
            tail.AddRange(bars);
            from = bars[^1].OpenTimeMs + MinuteMs;
        }

        // The whole tail is written at once, as collected in this call.
        _store.WriteRestTail(symbol, tail);
    }

    public static List<CryptoBar> ParseRestKlines(string json)
    {
        // Rows are arrays without names. The root must be an array, and each row needs at least
        // ten fields.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("klines: not a list (" + Trim(json) + ")");

        var bars = new List<CryptoBar>();
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 10)
                throw new InvalidDataException("klines: a short row");

            var time = row[0].GetInt64();
            // The close time must be open time plus 59,999 ms; for example, open 0 needs close
            // 59,999. Otherwise the row is not a one-minute bar and the whole response is
            // rejected.
            if (row[6].GetInt64() != time + MinuteMs - 1) throw new InvalidDataException($"klines: not a 1-minute bar at {time}");
            var bar = new CryptoBar(time,
                Fixed8.Parse(row[1].GetString()!), Fixed8.Parse(row[2].GetString()!),
                Fixed8.Parse(row[3].GetString()!), Fixed8.Parse(row[4].GetString()!),
                Fixed8.Parse(row[5].GetString()!), Fixed8.Parse(row[9].GetString()!), row[8].GetInt64());
            if (!bar.IsConsistent) throw new InvalidDataException($"klines: inconsistent bar at {time}");
            bars.Add(bar);
        }
        return bars;
    }

    private long? LastStoredMinute(string symbol)
    {
        var dir = Path.Combine(_store.SymbolDir(symbol), "minutes");
        if (!Directory.Exists(dir)) return null;
        // Month files are named yyyy-MM, so ordinal order is time order and the last name is the
        // newest month.
        var name = Directory.GetFiles(dir, "????-??.m2").Order(StringComparer.Ordinal).LastOrDefault();
        if (name == null) return null;

        var stem = Path.GetFileNameWithoutExtension(name);
        var last = _store.ReadMonth(symbol, int.Parse(stem[..4], CultureInfo.InvariantCulture),
            int.Parse(stem[5..], CultureInfo.InvariantCulture));
        // Only the newest month is read. If it is empty, the result is null even when older months
        // hold minutes.
        return last.Count > 0 ? last[^1].OpenTimeMs : null;
    }

    // ============================================================== маркировка

    public async Task<CryptoImportReport> ImportMarkAsync(string symbol, bool delisted,
        CancellationToken ct = default)
    {
        var rep = new CryptoImportReport(symbol);
        var man = SymbolManifest.Load(_store.ManifestPath(symbol), symbol);

        // Listing and unit building follow the same rules as for minutes, under the mark-price
        // prefix.
        var months = Periods(await _archive.ListAsync(MarkPrefix(symbol, true), ct),
            new Regex("^" + Regex.Escape(symbol) + @"-1m-(\d{4}-\d{2})\.zip$"), "yyyy-MM", rep);
        var days = Periods(await _archive.ListAsync(MarkPrefix(symbol, false), ct),
            new Regex("^" + Regex.Escape(symbol) + @"-1m-(\d{4}-\d{2}-\d{2})\.zip$"), "yyyy-MM-dd", rep);

        var withMonth = months.Select(m => (m.Item2.Year, m.Item2.Month)).ToHashSet();
        var units = months.Select(m => (obj: m.Item1, from: m.Item2, to: m.Item2.AddMonths(1), monthly: true))
            .Concat(days.Where(d => !withMonth.Contains((d.Item2.Year, d.Item2.Month)))
                .Select(d => (obj: d.Item1, from: d.Item2, to: d.Item2.AddDays(1), monthly: false)))
            .OrderBy(u => u.from).ToList();

        if (units.Count == 0)
        {
            rep.Problems.Add(symbol + ": в архиве нет минуток маркировки");
            Journal(symbol, rep, "mark"); return rep;
        }

        // Маркировка относится к ряду минуток и берётся с его первой минутки.
        var (first, _) = MinutesBounds(symbol);
        if (first == null)
        {
            rep.Problems.Add(symbol + ": сначала минутки (маркировка относится к их ряду)");
            Journal(symbol, rep, "mark"); return rep;
        }
        var firstDay = CryptoStore.UtcDay(first.Value);
        // Units are half-open, so keeping those with to after the first minute's day keeps the
        // unit containing that day and later ones. For example, with the first minute on day D, a
        // unit for day D-1 ends at D and is dropped.
        units = units.Where(u => u.to > firstDay).ToList();
        if (units.Count == 0)
        {
            rep.Problems.Add(symbol + ": в архиве нет маркировки с первой минутки (" + Utc(first.Value) + ")");
            Journal(symbol, rep, "mark"); return rep;
        }
        // A first unit that starts after the first minute's day leaves the days between them
        // without mark prices.
        if (units[0].from > firstDay)
            rep.Problems.Add($"{symbol}: в архиве нет маркировки с {firstDay:yyyy-MM-dd} по {units[0].from.AddDays(-1):yyyy-MM-dd} (первая минутка {Utc(first.Value)})");
        for (var i = 1; i < units.Count; i++)
            if (units[i].from != units[i - 1].to)
                rep.Problems.Add($"{symbol}: в архиве нет маркировки с {units[i - 1].to:yyyy-MM-dd}" +
                    $" по {units[i].from.AddDays(-1):yyyy-MM-dd}");

        if (!delisted && units[^1].to < DateOnly.FromDateTime(Now).AddDays(-ArchiveLagDays))
            rep.Problems.Add($"{symbol}: в архиве нет маркировки после {units[^1].to.AddDays(-1):yyyy-MM-dd} — архив отстаёт больше {ArchiveLagDays} дн.");

        // Первая минутка сдвинулась: первый файл маркировки читается заново.
        var borderMoved = man.MarkBorderMs != first;
        if (borderMoved && man.MarkBorderMs != null)
            rep.Journal.Add($"{symbol}: первая минутка теперь {Utc(first.Value)} (была {Utc(man.MarkBorderMs.Value)})" +
                            $" — первый файл маркировки читаю заново");

        for (var i = 0; i < units.Count; i++)
        {
            var (obj, from, to, isMonth) = units[i];
            Progress?.Invoke("маркировка", i, units.Count, from);

            // Only the first unit is forced, because only it is trimmed by the first minute.
            var force = i == 0 && borderMoved;
            if (!force && UpToDate(man, obj)) { rep.FilesUpToDate++; continue; }

            // A forced fetch skips Fetch's unchanged-content shortcut, so the file is always
            // parsed again.
            var got = await Fetch(obj, man, rep, ct, force);
            if (got.Kind != Got.New) { if (Halt(rep)) break; continue; }

            List<CryptoBar> bars;
            try
            {
                using var stream = File.OpenRead(got.Path!);
                bars = BinanceCsv.ReadPriceKlines(stream, obj.Key);
            }
            catch (InvalidDataException e)
            {
                Refuse(man, obj, got.Sha, rep, e.Message);
                man.Save(_store.ManifestPath(symbol)); continue;
            }
            finally { File.Delete(got.Path!); }
            if (bars.Count == 0) { Refuse(man, obj, got.Sha, rep, "пустой файл"); man.Save(_store.ManifestPath(symbol)); continue; }
            var lo = CryptoStore.DayStartMs(from);
            var hi = CryptoStore.DayStartMs(to);

            // Первый файл читается с первой минутки монеты: более ранняя маркировка не берётся.
            if (i == 0)
            {
                lo = Math.Max(lo, first!.Value);
                // Counts whole-minute rows of this file's own range that lie before the first
                // minute. Rows before the range or off a minute boundary are kept and left for
                // Completeness to judge.
                var beforeFirstMinute = bars.Count(b => b.OpenTimeMs < lo && b.OpenTimeMs >= CryptoStore.DayStartMs(from) && b.OpenTimeMs % MinuteMs == 0);
                if (beforeFirstMinute > 0)
                {
                    bars = bars.Where(b => b.OpenTimeMs >= lo
                                       || b.OpenTimeMs < CryptoStore.DayStartMs(from) || b.OpenTimeMs % MinuteMs != 0).ToList();
                    rep.Journal.Add($"{obj.Key}: маркировка до первой минутки ({Utc(lo)}) — {beforeFirstMinute} мин., не берётся");
                    if (bars.Count == 0) { Refuse(man, obj, got.Sha, rep, "нет маркировки с первой минутки"); man.Save(_store.ManifestPath(symbol)); continue; }
                }
            }

            // Последний файл снятой монеты кончается на её последней минутке маркировки.
            if (i == units.Count - 1 && delisted) hi = Math.Min(hi, bars[^1].OpenTimeMs + MinuteMs);

            // Holes are recognised by their "нет " prefix. Any other problem refuses the file,
            // while holes alone do not.
            var problems = CryptoChecks.Completeness(bars, lo, hi);
            var holes = problems.Where(p => p.StartsWith("нет ", StringComparison.Ordinal)).ToList();
            if (problems.Count > holes.Count)
            {
                Refuse(man, obj, got.Sha, rep, string.Join("; ", problems.Except(holes)));
                man.Save(_store.ManifestPath(symbol)); continue;
            }

            // Дыры месячного файла доливаются из дневных файлов.
            var complete = true;
            // Only month files are patched from day files. Unlike minutes, a day that cannot be
            // had does not abort the fill. It only makes the fill incomplete.
            if (holes.Count > 0 && isMonth)
            {
                var (filledBars, missing, daysComplete) = await FillMarkFromDays(bars, lo, hi, days, man, rep, ct);
                complete = daysComplete;
                if (missing > 0)
                {
                    rep.Journal.Add($"{obj.Key}: в месячном файле маркировки не было минут за {missing} дн. — взяты из дневных файлов");
                    bars = filledBars;
                    holes = CryptoChecks.Completeness(bars, lo, hi).Where(p => p.StartsWith("нет ", StringComparison.Ordinal)).ToList();
                }
            }

            // Оставшиеся дыры спрашиваются у биржи, если она в этот запуск отвечает.
            var exchangeComplete = true;
            // A delisted symbol is not asked, so its remaining holes stay.
            if (holes.Count > 0 && !delisted)
            {
                var (fromExchange, taken, answered) = await FillMarkFromExchange(symbol, bars, lo, hi, rep, ct);
                exchangeComplete = answered;
                if (taken > 0)
                {
                    rep.Journal.Add($"{obj.Key}: в архиве не было {taken} мин. маркировки — взяты у биржи");
                    bars = fromExchange;
                    holes = CryptoChecks.Completeness(bars, lo, hi).Where(p => p.StartsWith("нет ", StringComparison.Ordinal)).ToList();
                }
            }
            // Remaining holes are only journaled. The file is still written, and no problem is
            // added.
            if (holes.Count > 0) rep.Journal.Add(obj.Key + ": у биржи нет маркировки — " + string.Join("; ", holes)
                + "; тестер берёт там замену");

            var old = _store.ReadMarkMonth(symbol, from.Year, from.Month);
            List<CryptoBar> next;
            // The month or day is merged into the stored month the same way as for minutes.
            if (isMonth) next = bars;
            else
            {
                next = old.Where(b => b.OpenTimeMs < lo || b.OpenTimeMs >= hi)
                    .Concat(bars).OrderBy(b => b.OpenTimeMs).ToList();
            }
            _store.WriteMarkMonth(symbol, from.Year, from.Month, next);

            // Недобранный файл не помечается сохранённым и будет прочитан в следующий прогон.
            if (exchangeComplete && complete) Stored(man, obj, got.Sha!, rep);

            // The border is recorded only when the first unit was taken completely, so an
            // incomplete first file is forced again next run. The Save on this line is a separate
            // statement and runs on every pass.
            if (i == 0 && exchangeComplete && complete) man.MarkBorderMs = first; man.Save(_store.ManifestPath(symbol));
        }

        man.Save(_store.ManifestPath(symbol));
        // When the exchange was marked down during this run, the mark tail is not requested and a
        // journal line says so.
        if (!delisted && !rep.Stopped && !rep.Interrupted && _exchangeDown)
            rep.Journal.Add(symbol + ": маркировка после архива у биржи не спрошена — она не отвечала в этот запуск");
        if (!delisted && !rep.Stopped && !rep.Interrupted && !_exchangeDown) await RefreshMarkTail(symbol, rep, ct);
        Journal(symbol, rep, "mark");
        return rep;
    }

    private async Task<(List<CryptoBar> bars, int missing, bool complete)> FillMarkFromDays(
        List<CryptoBar> bars, long lo, long hi,
        List<(ArchiveObject, DateOnly)> days, SymbolManifest man, CryptoImportReport rep, CancellationToken ct)
    {
        // Minutes already present in the month. Every day with at least one missing minute is
        // wanted.
        var merged = bars.ToDictionary(b => b.OpenTimeMs);
        var wanted = new SortedSet<DateOnly>();
        for (var t = lo; t < hi; t += MinuteMs)
            if (!merged.ContainsKey(t)) wanted.Add(CryptoStore.UtcDay(t));

        var filled = 0;
        var complete = true;
        foreach (var day in wanted)
        {
            var entry = days.FirstOrDefault(d => d.Item2 == day);
            // A day without a day file is skipped. The hole stays, and completeness is not
            // affected.
            if (entry.Item1 == null) continue;

            var got = await Fetch(entry.Item1, man, rep, ct, true);
            if (got.Kind != Got.New)
            {
                // Fetch is forced, so Unchanged cannot come back. A missing file leaves
                // completeness as it is, while a failure or refusal marks the fill incomplete so
                // the month is read again.
                if (got.Kind is Got.Failed or Got.Refused) complete = false;
                if (Halt(rep)) break;
                continue;
            }

            List<CryptoBar> dayBars;
            try { using var s = File.OpenRead(got.Path!); dayBars = BinanceCsv.ReadPriceKlines(s, entry.Item1.Key); }
            catch (InvalidDataException ex) { complete = false; rep.Journal.Add($"{entry.Item1.Key}: не прочитан ({ex.Message}) — день не дополнен, месяц прочитаю ещё раз"); continue; }
            finally { File.Delete(got.Path!); }

            var dayLo = Math.Max(lo, CryptoStore.DayStartMs(day));
            var dayHi = Math.Min(hi, CryptoStore.DayStartMs(day) + Day);
            // On a day cut by the first minute, earlier whole-minute rows are dropped, with the
            // same filter used for the month's first file.
            if (dayLo > CryptoStore.DayStartMs(day))
                dayBars = dayBars.Where(b => b.OpenTimeMs >= dayLo
                                             || b.OpenTimeMs < CryptoStore.DayStartMs(day) || b.OpenTimeMs % MinuteMs != 0).ToList();
            // The day's own holes are tolerated. Any other problem rejects the day.
            var fillingProblems = CryptoChecks.Completeness(dayBars, dayLo, dayHi)
                .Where(p => !p.StartsWith("нет ", StringComparison.Ordinal)).ToList();

            if (dayBars.Count == 0 || fillingProblems.Count > 0)
                { complete = false; rep.Journal.Add($"{entry.Item1.Key}: {(fillingProblems.Count > 0 ? string.Join("; ", fillingProblems) : "пустой файл")} — день не дополнен, месяц прочитаю ещё раз"); continue; }

            if (dayBars.Any(b => merged.TryGetValue(b.OpenTimeMs, out var seen) && seen != b))
                { complete = false; rep.Journal.Add($"{entry.Item1.Key}: расходится с месячным файлом — день не дополнен, месяц прочитаю ещё раз"); continue; }

            var fresh = 0;
            // TryAdd never replaces a month bar. A day counts as filled only when it added at
            // least one new minute.
            foreach (var b in dayBars) if (merged.TryAdd(b.OpenTimeMs, b)) fresh++;
            if (fresh > 0) filled++;
        }

        return (merged.Values.OrderBy(b => b.OpenTimeMs).ToList(), filled, complete);
    }

    /// <summary>Ответ биржи означает, что спрашивать её в этот запуск больше не стоит.</summary>
    private static bool MeansDown(Exception e)
    {
        // A response that could not be parsed is not an outage.
        if (e is InvalidDataException or JsonException) return false;
        var m = Regex.Match(e.Message, @"answered (\d{3})");
        // A message with "answered 400" or "answered 404" is a refusal of this one request. Any
        // other status, or a message without one, counts as the exchange being down. For example,
        // "answered 503" is down, while "answered 404" is not.
        return !m.Success || m.Groups[1].Value is not ("400" or "404");
    }

    private async Task<(List<CryptoBar> bars, int filled, bool complete)> FillMarkFromExchange(
        string symbol, List<CryptoBar> bars, long lo, long hi, CryptoImportReport rep, CancellationToken ct)
    {
        var merged = bars.ToDictionary(b => b.OpenTimeMs);
        var missing = new List<(long from, long to)>();
        // Merges missing minutes into half-open ranges. For example, missing t, t+1m and t+5m give
        // [t, t+2m) and [t+5m, t+6m).
        for (var t = lo; t < hi; t += MinuteMs)
        {
            if (merged.ContainsKey(t)) continue;
            if (missing.Count > 0 && missing[^1].to == t) missing[^1] = (missing[^1].from, t + MinuteMs);
            else missing.Add((t, t + MinuteMs));
        }

        var filled = 0;
        var complete = true;
        // Already down: the bars come back unchanged with complete false, so the caller does not
        // mark the file stored and it is read again next run.
        if (_exchangeDown)
        { rep.Journal.Add(symbol + ": дыры маркировки у биржи не спрошены — она не отвечала в этот запуск, спрошу в следующий"); return (bars, 0, false); }

        foreach (var (gapFrom, gapEnd) in missing.Take(MaxMarkHolesAsked))
        {
            var from = gapFrom;
            var end = gapEnd;
            while (from < end)
            {
                // The limit is the number of missing minutes, at most 1500. The endTime is the
                // last missing minute's open. For a three-minute hole the limit is 3.
                var limit = Math.Min(1500L, (end - from) / MinuteMs);
                var url = $"{RestBase}/fapi/v1/markPriceKlines?symbol={Uri.EscapeDataString(symbol)}" +
                          $"&interval=1m&startTime={from}&endTime={end - 1}&limit={limit}";
                List<CryptoBar> got;
                try { got = ParseRestPriceKlines(await _archive.GetTextAsync(url, ct)); }
                catch (Exception ex) when (ex is InvalidDataException or JsonException) { complete = false; rep.Journal.Add($"{symbol}: биржа дала негодный ответ для дыры {Utc(gapFrom)} ({ex.Message}) — месяц прочитаю ещё раз"); break; }
                catch (Exception e) when (e is not OperationCanceledException && !MeansDown(e)) { rep.Journal.Add($"{symbol}: биржа не дала маркировку для дыры {Utc(gapFrom)} ({e.Message}) — дыра остаётся"); break; }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _exchangeDown = true;
                    rep.Journal.Add($"{symbol}: маркировка биржи для дыры {Utc(gapFrom)} не получена ({e.Message}) — больше в этот запуск не спрашиваю, спрошу в следующий раз");
                    return (merged.Values.OrderBy(b => b.OpenTimeMs).ToList(), filled, false);
                }
                // Rows outside the hole are ignored. An empty page ends the hole, and TryAdd never
                // overwrites archive bars.
                got = got.Where(b => b.OpenTimeMs >= from && b.OpenTimeMs < end).ToList();
                if (got.Count == 0) break;
                foreach (var b in got) if (merged.TryAdd(b.OpenTimeMs, b)) filled++;
                from = got[^1].OpenTimeMs + MinuteMs;
            }
        }
        if (missing.Count > MaxMarkHolesAsked)
            rep.Journal.Add($"{symbol}: дыр маркировки {missing.Count} — у биржи спрошены первые {MaxMarkHolesAsked}");
        return (merged.Values.OrderBy(b => b.OpenTimeMs).ToList(), filled, complete);
    }

    private async Task RefreshMarkTail(string symbol, CryptoImportReport rep, CancellationToken ct)
    {
        var dir = Path.Combine(_store.SymbolDir(symbol), "mark");
        // Same approach as RefreshRestTail, starting after the newest stored mark-price minute.
        var name = Directory.Exists(dir) ? Directory.GetFiles(dir, "????-??.m2").Order(StringComparer.Ordinal).LastOrDefault() : null;
        if (name == null) return;

        var stem = Path.GetFileNameWithoutExtension(name);
        var last = _store.ReadMarkMonth(symbol, int.Parse(stem[..4], CultureInfo.InvariantCulture),
            int.Parse(stem[5..], CultureInfo.InvariantCulture));
        if (last.Count == 0) return;

        var from = last[^1].OpenTimeMs + MinuteMs;
        var closed = new DateTimeOffset(Now).ToUnixTimeMilliseconds() / MinuteMs * MinuteMs;
        var tail = new List<CryptoBar>();
        while (from < closed)
        {
            var url = $"{RestBase}/fapi/v1/markPriceKlines?symbol={Uri.EscapeDataString(symbol)}" +
                      $"&interval=1m&startTime={from}&limit=1500";
            List<CryptoBar> bars;
            try { bars = ParseRestPriceKlines(await _archive.GetTextAsync(url, ct)); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Using |= keeps an earlier outage. A 400 or 404 on the tail does not mark the
                // exchange down.
                _exchangeDown |= MeansDown(e);
                rep.Journal.Add(symbol + ": маркировка биржи после архива не получена: " + e.Message);
                return;
            }

            bars = bars.Where(b => b.OpenTimeMs >= from && b.OpenTimeMs < closed).ToList();
            if (bars.Count == 0) break;
            tail.AddRange(bars);
            from = bars[^1].OpenTimeMs + MinuteMs;
        }

        _store.WriteMarkTail(symbol, tail);
    }

    /// <summary>
    /// Маркировка биржи (markPriceKlines): строки — массивы без имён; 0 — время открытия,
    /// 1–4 — OHLC, 6 — время закрытия.
    /// </summary>
    public static List<CryptoBar> ParseRestPriceKlines(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("markPriceKlines: not a list (" + Trim(json) + ")");
        var bars = new List<CryptoBar>();
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 7)
                throw new InvalidDataException("markPriceKlines: a short row");
            long time, closeTime;
            CryptoBar mark;
            try
            {
                // Value errors are wrapped so callers deal with one exception type. Volume and
                // trade fields are set to zero because mark prices carry none.
                time = row[0].GetInt64();
                closeTime = row[6].GetInt64();
                mark = new CryptoBar(time, Fixed8.Parse(row[1].GetString()!), Fixed8.Parse(row[2].GetString()!),
                    Fixed8.Parse(row[3].GetString()!), Fixed8.Parse(row[4].GetString()!), 0, 0, 0);
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException or OverflowException) { throw new InvalidDataException("markPriceKlines: a row of wrong values (" + e.Message + ")"); }
            if (closeTime != time + MinuteMs - 1) throw new InvalidDataException($"markPriceKlines: not a 1-minute bar at {time}");
            // A mark price must be positive, internally consistent and strictly later than the
            // previous row. Otherwise the whole response is rejected.
            if (mark.Low <= 0 || !mark.IsConsistent) throw new InvalidDataException($"markPriceKlines: inconsistent bar at {time}");
            if (bars.Count > 0 && time <= bars[^1].OpenTimeMs)
                throw new InvalidDataException($"markPriceKlines: not in order at {time}");
            bars.Add(mark);
        }
        return bars;
    }

    // ============================================================ финансирование

    public async Task<CryptoImportReport> ImportFundingAsync(string symbol, bool delisted,
        CancellationToken ct = default)
    {
        var rep = new CryptoImportReport(symbol);
        var man = SymbolManifest.Load(_store.ManifestPath(symbol), symbol);

        // Funding is kept only from the first stored minute on, so minutes must exist.
        var (first, _) = MinutesBounds(symbol);
        if (first == null)
        {
            rep.Problems.Add(symbol + ": сначала минутки (финансирование относится к их ряду)");
            Journal(symbol, rep, "funding"); return rep;
        }
        var firstMinute = first.Value;

        // Первая минутка сдвинулась: финансирование читается заново целиком.
        var fundingBorderMove = man.FundingBorderMs != first;
        if (fundingBorderMove && man.FundingBorderMs != null)
            rep.Journal.Add($"{symbol}: первая минутка теперь {Utc(first.Value)} (была {Utc(man.FundingBorderMs.Value)})" +
                            " — финансирование читаю заново");

        var months = Periods(await _archive.ListAsync(FundingPrefix(symbol), ct),
            new Regex("^" + Regex.Escape(symbol) + @"-fundingRate-(\d{4}-\d{2})\.zip$"), "yyyy-MM", rep);

        // Collected rates keyed by their hour. Without a border move this starts from the stored
        // series, so files skipped as up to date lose nothing.
        var all = fundingBorderMove ? new Dictionary<long, FundingRate>() : _store.ReadFunding(symbol)
            .ToDictionary(r => r.TimeMs);
        var complete = true;

        for (var i = 0; i < months.Count; i++)
        {
            var (obj, from) = months[i];
            Progress?.Invoke("финансирование", i, months.Count, from);

            // Monthly files only. When re-reading, up-to-date files are fetched anyway.
            if (!fundingBorderMove && UpToDate(man, obj)) { rep.FilesUpToDate++; continue; }

            var got = await Fetch(obj, man, rep, ct, fundingBorderMove);
            if (got.Kind != Got.New)
            {
                // An unchanged file is fine. A missing, failed or refused one makes the run
                // incomplete, which matters only when re-reading.
                if (got.Kind != Got.Unchanged) complete = false;
                if (Halt(rep)) break;
                continue;
            }

            List<FundingRate> rates;
            try
            {
                using var stream = File.OpenRead(got.Path!);
                rates = BinanceCsv.ReadFunding(stream, obj.Key);
            }
            catch (InvalidDataException e)
            {
                // The manifest is not saved here. It is saved when the method ends, either on the
                // incomplete re-read path or at the normal end.
                Refuse(man, obj, got.Sha, rep, e.Message);
                complete = false;
                continue;
            }
            finally { File.Delete(got.Path!); }

            // Times are rounded to the hour, and a later file replaces a record with the same
            // hour.
            foreach (var r in rates) { var hour = OnHour(r); all[hour.TimeMs] = hour; }
            Stored(man, obj, got.Sha!, rep);
        }

        // Files read so far stay marked stored, but the border is not updated. The next run
        // therefore re-reads everything again.
        if (!complete && fundingBorderMove)
        {
            // Перечитывание не закончено: сохранённое финансирование не трогается.
            rep.Problems.Add(symbol + ": финансирование читалось заново, но не все файлы получены — сохранённое не тронуто");
            man.Save(_store.ManifestPath(symbol));
            Journal(symbol, rep, "funding");
            return rep;
        }

        // Записи до первой минутки относятся к прежней жизни символа.
        var pre = all.Keys.Where(t => t < firstMinute).ToList();
        if (pre.Count > 0)
        {
            rep.Journal.Add($"{symbol}: финансирование до первой минутки ({Utc(firstMinute)}) — прежняя жизнь символа, не берём: {pre.Count}");
            foreach (var t in pre) all.Remove(t);
        }

        // Часть ряда от первой минутки до начала архива спрашивается у биржи.
        if (!rep.Stopped && !rep.Interrupted)
        {
            // The earliest kept record marks where the archive starts. With no records,
            // long.MaxValue makes the request run from the first minute with no end time.
            var archiveFrom = all.Count > 0 ? all.Keys.Min()
                : long.MaxValue; // в архиве ни строки: биржа даёт весь ряд
            // Asks only when at least an hour separates the first minute from the archive's first
            // record.
            if (archiveFrom - firstMinute >= Hour)
            {
                try
                {
                    // The interval comes from the archive's first record, or from the exchange's
                    // directory when the archive has none. The directory lookup can return null.
                    int? interval = all.Count > 0 ? all[archiveFrom].IntervalHours : await CurrentInterval(symbol, rep, ct);

                    var start = firstMinute;
                    // The exchange is asked only up to half an hour before the archive's first
                    // record.
                    var end = archiveFrom == long.MaxValue ? long.MaxValue : archiveFrom - Hour / 2;
                    var added = 0;
                    while (true)
                    {
                        var url = $"{RestBase}/fapi/v1/fundingRate?symbol={Uri.EscapeDataString(symbol)}" +
                                  $"&startTime={start}" + (end < long.MaxValue ? $"&endTime={end}" : "") + "&limit=1000";
                        var got = ParseRestFunding(await _archive.GetTextAsync(url, ct));
                        // Sorted so that IntervalOf sees earlier records first. Records rounding
                        // to before the first minute are skipped.
                        foreach (var r in got.Where(r => r.TimeMs >= start && r.TimeMs <= end).OrderBy(r => r.TimeMs))
                        {
                            var hour = OnHour(r);
                            if (hour.TimeMs < firstMinute) continue; // прежняя жизнь символа
                            all[hour.TimeMs] = hour with { IntervalHours = IntervalOf(hour.TimeMs, all, interval) };
                            added++;
                        }
                        // A full page of 1000 means more may follow, so the next request starts
                        // one millisecond after the last record returned.
                        if (got.Count >= 1000) start = got[^1].TimeMs + 1;
                        else break;
                    }
                    if (added > 0 && archiveFrom < long.MaxValue)
                        rep.Journal.Add($"{symbol}: финансирование с первой минутки до архива — у биржи взято {added}");
                }
                catch (Exception e) when (e is not OperationCanceledException)
                { rep.Problems.Add(symbol + ": финансирование биржи до архива не получено: " + e.Message + " — прогон увидит дыру"); }
            }
        }

        // Дыры между записями и хвост после архива спрашиваются у биржи.
        var filledHoles = new List<(long Start, long End)>();
        if (!rep.Stopped && !rep.Interrupted && all.Count > 0)
        {
            var ts = all.Keys.Order().ToList();
            var gaps = new List<(long From, long To)>();
            for (var k = 1; k < ts.Count; k++)
            {
                // Two neighbours whose distance in hours equals neither one's interval are a gap.
                // For example, with 8 h intervals, records 16 h apart form a gap, while records 8
                // h apart do not.
                var hours = (ts[k] - ts[k - 1]) / Hour;
                if (hours != all[ts[k]].IntervalHours && hours != all[ts[k - 1]].IntervalHours)
                    gaps.Add((ts[k - 1], ts[k]));
            }

            // A live symbol also gets an open-ended gap from its last record to now.
            if (!delisted)
                gaps.Add((ts[^1], long.MaxValue)); // до текущего момента

            int? interval = null; var intervalAsked = false;
            foreach (var (gapStart, gapEnd) in gaps)
            {
                try
                {
                    var startSeen = false; var endSeen = false;
                    var start = gapStart;
                    // The end time is one minute past the gap's right record, so a record stamped
                    // up to a minute after that hour is still returned and rounds onto it.
                    var end = gapEnd < long.MaxValue ? gapEnd + MinuteMs : long.MaxValue;

                    // Для хвоста нужен текущий интервал символа; спрашивается один раз.
                    if (gapEnd == long.MaxValue && !intervalAsked) { interval = await CurrentInterval(symbol, rep, ct); intervalAsked = true; }

                    while (true)
                    {
                        var url = $"{RestBase}/fapi/v1/fundingRate?symbol={Uri.EscapeDataString(symbol)}" +
                                  $"&startTime={start}" + (end < long.MaxValue ? $"&endTime={end}" : "") + "&limit=1000";
                        var got = ParseRestFunding(await _archive.GetTextAsync(url, ct));
                        // Records already present keep their stored rate; a differing rate is only
                        // journaled. New records are added only inside the gap, and with an open
                        // end that means everything after its start.
                        foreach (var r in got.Where(r => r.TimeMs >= start && r.TimeMs <= end).ToList())
                        {
                            var hour = OnHour(r);
                            if (hour.TimeMs == gapStart) startSeen = true;
                            if (hour.TimeMs == gapEnd) endSeen = true;

                            if (all.TryGetValue(hour.TimeMs, out var keep))
                            {
                                if (keep.Rate != hour.Rate)
                                    rep.Journal.Add($"{symbol}: ставка {Utc(hour.TimeMs)} у биржи {hour.Rate.ToString(CultureInfo.InvariantCulture)} ≠ сохранённой {keep.Rate.ToString(CultureInfo.InvariantCulture)} — оставлена сохранённая");
                            }
                            else if (hour.TimeMs >= gapStart && hour.TimeMs <= gapEnd)
                            {
                                all[hour.TimeMs] = hour with { IntervalHours = IntervalOf(hour.TimeMs, all, interval) };
                            }
                        }
                        if (got.Count >= 1000) start = got[^1].TimeMs + 1;
                        else break;
                    }
                    // Дыра, оба края которой биржа подтвердила: чего в ней нет, того нет и у биржи.
                    if (gapEnd < long.MaxValue && startSeen && endSeen) filledHoles.Add((gapStart + 1, gapEnd - 1));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                { rep.Problems.Add(symbol + ": финансирование биржи не получено: " + e.Message + " — прогон увидит дыру"); }
            }
        }

        var decoded = all.Values.OrderBy(r => r.TimeMs).ToList();
        // The same gap rule is applied again to the final series. A gap covered by a confirmed
        // range is journaled, and any other gap is a problem.
        for (var i = 1; i < decoded.Count; i++)
        {
            var hours = (decoded[i].TimeMs - decoded[i - 1].TimeMs) / Hour;
            if (hours != decoded[i].IntervalHours && hours != decoded[i - 1].IntervalHours)
            {
                var confirmedHole = filledHoles.Any(h => h.Start <= decoded[i - 1].TimeMs + 1 && h.End >= decoded[i].TimeMs - 1);
                if (confirmedHole) rep.Journal.Add($"{symbol}: финансирования {Utc(decoded[i - 1].TimeMs)} → {Utc(decoded[i].TimeMs)} биржа не брала — нет ни в архиве, ни в её списке");
                else rep.Problems.Add($"{symbol}: финансирование {Utc(decoded[i - 1].TimeMs)} → {Utc(decoded[i].TimeMs)} — {hours} ч при интервале {decoded[i - 1].IntervalHours} ч");
            }
        }

        // The series and the border are written even when some exchange requests failed. Those
        // failures already appear as problems.
        _store.WriteFunding(symbol, decoded);
        man.FundingBorderMs = firstMinute;
        man.Save(_store.ManifestPath(symbol)); Journal(symbol, rep, "funding");
        return rep;
    }

    // ============================================================ сделки

    public async Task<CryptoImportReport> ImportTradesAsync(string symbol, DateOnly from, DateOnly to,
        CancellationToken ct = default, bool untilArchive = false)
    {
        var rep = new CryptoImportReport(symbol);
        // An inverted period is a caller error and throws before anything is read.
        if (to < from) throw new ArgumentException("the period ends before it begins");

        var man = SymbolManifest.Load(_store.ManifestPath(symbol), symbol);

        // Сделки сверяются с минутками, поэтому берутся только внутри их ряда.
        var (firstMinute, lastMinute) = MinutesBounds(symbol);
        if (firstMinute == null) { rep.Problems.Add(symbol + ": сначала минутки (сделки сверяются с ними)"); Journal(symbol, rep, "trades"); return rep; }

        // The aggregated listing serves both to find each day's object and, with untilArchive, to
        // find the archive's last day.
        var aggListed = (await _archive.ListAsync(AggPrefix(symbol), ct)).ToDictionary(o => o.Key);

        var firstDay = CryptoStore.UtcDay(firstMinute.Value);
        var minutesLast = CryptoStore.UtcDay(lastMinute!.Value);
        // Days before the first minute have nothing to be checked against, so the period starts at
        // that day.
        if (from < firstDay)
        {
            rep.Journal.Add($"{symbol}: первая минутка {firstDay:yyyy-MM-dd} — дни {from:yyyy-MM-dd}–{firstDay.AddDays(-1):yyyy-MM-dd} без сделок, пропущены");
            from = firstDay;
        }

        // До конца архива: период урезается до последнего дня, что есть и в архиве, и в минутках.
        if (untilArchive)
        {
            // Takes the date from the ten characters before ".zip" in each key. Keys that do not
            // parse are ignored, and an empty listing gives DateOnly.MinValue. The period then
            // ends at the earliest of the requested end, the archive's last day and the last
            // minute's day.
            var archived = aggListed.Keys.Select(k => DateOnly.TryParseExact(k.Length > 14 ? k[^14..^4] : "",
                    "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateOnly?)null)
                .Max() ?? DateOnly.MinValue;
            var last = new[] { to, archived, minutesLast }.Min();
            if (last < to)
            {
                // Waiting is set instead of a problem, because the archive is simply not there
                // yet.
                rep.Waiting = $"{symbol}: сделок после {last:yyyy-MM-dd} в архиве ещё нет — возьму в следующий раз";
                to = last;
            }
        }
        else if (to > minutesLast)
        {
            // Without untilArchive, days after the last stored minute are cut off and reported as
            // a problem.
            rep.Problems.Add($"{symbol}: минуток после {minutesLast:yyyy-MM-dd} нет — сделки {minutesLast.AddDays(1):yyyy-MM-dd}–{to:yyyy-MM-dd} не взяты (сначала минутки)");
            to = minutesLast;
        }
        if (to < from) { Journal(symbol, rep, "trades"); return rep; }

        Dictionary<string, ArchiveObject>? rawListed = null; // листинг сырых сделок, берётся при первой нужде
        // The raw listing is fetched on the first call only, and ??= keeps it for later days.
        async Task<Dictionary<string, ArchiveObject>> RawListed() =>
            rawListed ??= (await _archive.ListAsync(RawPrefix(symbol), ct)).ToDictionary(o => o.Key);

        // The previous day's midnight tail is passed from one loop pass to the next. Null means it
        // is unknown and must be looked up by TailBefore.
        MidnightTail? tail = null;
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var key = AggKey(symbol, day);
            aggListed.TryGetValue(key, out var obj);
            // A day is skipped only if its entry also has a source. Only entries written by
            // Remember have one, and they also carry the tail for the next day.
            if (obj != null && UpToDate(man, obj) && man.Files[key].Source != null)
            {
                rep.FilesUpToDate++;
                tail = TailOf(man.Files[key]);
                continue;
            }

            try
            {
                // The day's window is clamped to the stored minutes, so the first and last days
                // are partial.
                var lo = Math.Max(CryptoStore.DayStartMs(day), firstMinute.Value);
                var hi = Math.Min(CryptoStore.DayStartMs(day) + Day, lastMinute!.Value + MinuteMs);
                var bars = _store.ReadMinutes(symbol, day, day)
                    .Where(b => b.OpenTimeMs >= lo && b.OpenTimeMs < hi).ToList();

                var problems = CryptoChecks.Completeness(bars, lo, hi);
                if (problems.Count > 0)
                {
                    var why = "минутки неполные — " + string.Join("; ", problems);
                    rep.Problems.Add($"{symbol} {day:yyyy-MM-dd}: {why}");
                    // When the day is not listed, a placeholder object under the aggregated key
                    // still lets the manifest record the attempt. The tail is reset because this
                    // day gives none.
                    Tried(symbol, day, man, obj ?? new ArchiveObject(key, default, "", 0), "problem", null, why);
                    tail = null;
                    continue;
                }

                // The first day has nothing before it. Otherwise the tail comes from the manifest
                // or from the previous day's file.
                tail ??= day <= firstDay ? MidnightTail.Nothing : await TailBefore(symbol, day, man, aggListed, rep, ct);
                // TailBefore can download, so the budget and failure limits are checked again
                // before the day itself.
                if (Halt(rep)) break;
                tail = await ImportTradeDay(symbol, day, lo, hi, bars, obj, tail.Value, man,
                    RawListed, rep, ct);
            }
            catch (Exception e) when (e is ArgumentException or OverflowException or InvalidDataException)
            {
                // Argument, overflow and format errors from reading or checking a day become a
                // problem for that day alone, and the loop moves on.
                rep.Problems.Add($"{symbol} {day:yyyy-MM-dd}: {e.Message}");
                Tried(symbol, day, man, obj ?? new ArchiveObject(key, default, "", 0), "problem", null, e.Message);
                tail = null;
            }
            // Saved after every day so a broken run resumes at the next day.
            man.Save(_store.ManifestPath(symbol));

            if (Halt(rep)) break;
        }

        man.Save(_store.ManifestPath(symbol));
        Journal(symbol, rep, "trades");
        return rep;
    }

    /// <summary>Хвост сделок предыдущего дня: из записи о нём или из его файла склеенных сделок.</summary>
    private async Task<MidnightTail> TailBefore(string symbol, DateOnly day, SymbolManifest man,
        Dictionary<string, ArchiveObject> listed, CryptoImportReport rep, CancellationToken ct)
    {
        var prev = day.AddDays(-1);
        // A stored entry with a source already holds the exact tail.
        if (man.Files.TryGetValue(AggKey(symbol, prev), out var e) && e != null && e.Status == "stored"
            && e.Source != null)
            return TailOf(e);

        if (!listed.TryGetValue(AggKey(symbol, prev), out var obj))
            return MidnightTail.Nothing;

        // Forced, so the file is parsed even when its content is unchanged.
        var got = await Fetch(obj, man, rep, ct, true);
        if (got.Kind != Got.New) return MidnightTail.Nothing;

        List<CryptoTrade> trades;
        try { using var s = File.OpenRead(got.Path!); trades = BinanceCsv.ReadAggTrades(s, obj.Key).Select(a => new CryptoTrade(a.TimeMs, a.Price, a.Qty, a.BuyerIsMaker)).ToList(); }
        catch (InvalidDataException) { return MidnightTail.Nothing; }
        finally { File.Delete(got.Path!); }

        var prevLo = CryptoStore.DayStartMs(prev);
        // A day without trades, or whose last trade lies outside that day, gives no tail.
        if (trades.Count == 0 || trades[^1].TimeMs < prevLo || trades[^1].TimeMs >= prevLo + Day)
            return MidnightTail.Nothing;

        var minutes = _store.ReadMinutes(symbol, prev, prev).ToList();
        // The previous day is checked only when it has all 1440 minutes, starting from no tail. If
        // the check passes, that day's trades are stored and remembered here as a side effect.
        if (minutes.Count == 1440)
        {
            var check = CryptoChecks.AggTradesMatchMinutes(prev, minutes, trades, MidnightTail.Nothing);
            if (check.Ok)
            {
                _store.WriteTrades(symbol, prev, TradeSource.Aggregated, trades);
                rep.TradeDaysAggregated++;
                Remember(man, obj, got.Sha!, "aggTrades", check.Tail, rep);
                return check.Tail;
            }
        }

        // День не сверен: хвостом служит только его последняя сделка.
        return MidnightTail.RowOnly(trades[^1]);
    }

    /// <summary>
    /// Сделки одного дня: сначала склеенные, при несходимости с минутками — сырые.
    /// Возвращает хвост дня для следующего или null, если день не взят.
    /// </summary>
    private async Task<MidnightTail?> ImportTradeDay(string symbol, DateOnly day, long lo, long hi,
        List<CryptoBar> bars, ArchiveObject? obj, MidnightTail before, SymbolManifest man,
        Func<Task<Dictionary<string, ArchiveObject>>> rawListed, CryptoImportReport rep, CancellationToken ct)
    {
        // Whether any minute of the day has volume. It decides whether a day without an aggregated
        // file can be written empty.
        var hasTrades = bars.Any(b => b.Volume > 0);
        List<CryptoTrade>? rows = null;
        string? sha = null;
        var agg = obj ?? new ArchiveObject(AggKey(symbol, day), default, "", 0);
        if (obj != null)
        {
            var got = await Fetch(obj, man, rep, ct);
            // Failed or refused ends the day. A listed but missing file is a problem that
            // interrupts the run. Unchanged returns the tail kept in the manifest, because Fetch
            // reports Unchanged for an aggregated file only when its entry has a source.
            switch (got.Kind)
            {
                case Got.Failed:
                case Got.Refused:
                    return null;
                case Got.NotInArchive:
                    rep.Problems.Add($"{symbol} {day:yyyy-MM-dd}: склеенные сделки есть в листинге, но файла нет");
                    rep.Interrupted = true;
                    return null;
                case Got.Unchanged:
                    return TailOf(man.Files[obj.Key]);
            }
            sha = got.Sha;
            try
            {
                using var s = File.OpenRead(got.Path!);
                var aggregated = BinanceCsv.ReadAggTrades(s, obj.Key).ToList();
                IdGaps gaps = default;
                // Gaps in the trade-id ranges are only counted. Ids out of order leave the counts
                // at zero and add a journal line.
                try { gaps = CryptoChecks.Gaps(aggregated.Select(a => (a.FirstTradeId, a.LastTradeId))); }
                catch (ArgumentException e) { rep.Journal.Add($"{symbol} {day:yyyy-MM-dd}: номера сделок не по порядку ({e.Message}) — пропуски не считаются"); }
                rep.IdGapBreaks += gaps.Breaks; rep.IdGapMissing += gaps.Missing;

                rows = new List<CryptoTrade>(aggregated.Select(a => new CryptoTrade(a.TimeMs, a.Price, a.Qty, a.BuyerIsMaker)));
                // The day is accepted when its aggregated trades, carried on from the previous
                // day's tail, reproduce the minutes. Its tail and id-gap counts are then
                // remembered on the manifest entry.
                var check = CryptoChecks.AggTradesMatchMinutes(lo, hi, bars, rows, before);
                if (check.Ok)
                {
                    _store.WriteTrades(symbol, day, TradeSource.Aggregated, rows);
                    rep.TradeDaysAggregated++;
                    var entry = Remember(man, obj, sha, "aggTrades", check.Tail, rep);
                    entry.IdGapBreaks = gaps.Breaks; entry.IdGapMissing = gaps.Missing;
                    return check.Tail;
                }
                // A mismatch or unreadable file falls through to the raw trades. The temporary zip
                // is still deleted by the finally block.
                rep.Journal.Add($"{symbol} {day:yyyy-MM-dd}: склеенные сделки не сошлись ({string.Join("; ", check.Problems)}) — беру сырые");
            }
            catch (InvalidDataException e)
            {
                rep.Journal.Add($"{symbol} {day:yyyy-MM-dd}: склеенные сделки не читаются ({e.Message}) — беру сырые");
            }
            finally { File.Delete(got.Path!); }
        }
        else if (!hasTrades)
        {
            // Файла склеенных сделок нет, и минутки без объёма: день пишется пустым.
            _store.WriteTrades(symbol, day, TradeSource.Aggregated, Array.Empty<CryptoTrade>());
            Remember(man, agg, null, "aggTrades", MidnightTail.Nothing, rep);
            return MidnightTail.Nothing;
        }

        // The tail passed on when the raw path is taken: the last aggregated row if it lies in the
        // window, with no carry, and otherwise nothing. The raw path returns this same value
        // whether it succeeds or gives up.
        var next = rows != null && rows.Count > 0 && rows[^1].TimeMs >= lo && rows[^1].TimeMs < hi
            ? MidnightTail.RowOnly(rows[^1]) : MidnightTail.Nothing;

        if (!(await rawListed()).TryGetValue(RawKey(symbol, day), out var rawObj))
        {
            GiveUp("склеенные сделки не годятся, сырых в архиве нет");
            return next;
        }

        var raw = await Fetch(rawObj, man, rep, ct, true);
        // Refused means the space budget, so the day ends without a tail. A missing file is a
        // problem that interrupts the run, while a failed download marks the day failed.
        if (raw.Kind == Got.Refused) return null;
        if (raw.Kind != Got.New)
        {
            if (raw.Kind == Got.NotInArchive)
            {
                GiveUp("склеенные сделки не годятся, сырые есть в листинге, но файла нет");
                rep.Interrupted = true;
            }
            else Tried(symbol, day, man, agg, "failed", sha, "склеенные сделки не годятся, сырые не скачались");
            return next;
        }

        try
        {
            List<CryptoTrade> trades;
            using (var s = File.OpenRead(raw.Path!))
                trades = BinanceCsv.ReadTrades(s, rawObj.Key).Select(t => new CryptoTrade(t.TimeMs, t.Price, t.Qty, t.BuyerIsMaker)).ToList();
            // Raw trades are checked against the minutes with no midnight tail.
            var check = CryptoChecks.RawTradesMatchMinutes(bars, trades);
            if (check.Count > 0)
            {
                GiveUp("не сошлись ни склеенные, ни сырые сделки — " + string.Join("; ", check));
                return next;
            }
            _store.WriteTrades(symbol, day, TradeSource.Raw, trades);
            rep.TradeDaysRaw++;
            // A raw day is remembered under the aggregated key with source "trades", so UpToDate
            // and the tail lookup find it there. The raw object is also marked stored.
            Remember(man, agg, sha, "trades", next, rep);
            Stored(man, rawObj, raw.Sha!, rep);
            return next;
        }
        catch (InvalidDataException e)
        {
            GiveUp("сырые сделки не читаются — " + e.Message);
            return next;
        }
        finally { File.Delete(raw.Path!); }

        // Records the reason as a problem and marks the day's attempt in the manifest.
        void GiveUp(string why)
        {
            rep.Problems.Add($"{symbol} {day:yyyy-MM-dd}: {why}");
            Tried(symbol, day, man, agg, "problem", sha, why);
        }
    }

    /// <summary>Помечает неудачную попытку дня; уже сохранённые сделки дня не трогаются.</summary>
    private void Tried(string symbol, DateOnly day, SymbolManifest man, ArchiveObject agg,
                       string status, string? sha, string why)
    {
        // A day that already has a trades file keeps its status, and only its error text is
        // updated. Stored trades are therefore never downgraded by a failed retry.
        if (File.Exists(_store.TradesPath(symbol, day)))
        {
            if (man.Files.TryGetValue(agg.Key, out var have)) have.Error = why;
            return;
        }

        Mark(man, agg, status, sha, why);
    }

    /// <summary>Первая и последняя сохранённая минутка символа: по первому и последнему месяцам.</summary>
    private (long? first, long? last) MinutesBounds(string symbol)
    {
        // Month files are named yyyy-MM: the first four characters are the year and the rest after
        // the dash is the month.
        List<CryptoBar> Of(string file)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            return _store.ReadMonth(symbol, int.Parse(stem[..4], CultureInfo.InvariantCulture),
                int.Parse(stem[5..], CultureInfo.InvariantCulture));
        }

        var dir = Path.Combine(_store.SymbolDir(symbol), "minutes");
        if (!Directory.Exists(dir)) return (null, null);
        // Only the earliest and latest month files are read. An empty file at either end gives
        // null for that bound.
        var files = Directory.GetFiles(dir, "????-??.m2").Order(StringComparer.Ordinal).ToList();
        if (files.Count == 0) return (null, null);
        var left = Of(files[0]);
        var right = Of(files[^1]);
        return (left.Count > 0 ? left[0].OpenTimeMs : null, right.Count > 0 ? right[^1].OpenTimeMs : null);
    }

    /// <summary>
    /// Remember sets every tail field together whenever it sets the time, so the value accesses
    /// here rely on that.
    /// </summary>
    private static MidnightTail TailOf(ManifestEntry e) =>
        e.TailTimeMs == null ? MidnightTail.Nothing
        : new MidnightTail(new CryptoTrade(e.TailTimeMs.Value, e.TailPrice!.Value, e.TailQty!.Value, e.TailBuyerIsMaker!.Value), e.TailCarry);

    private ManifestEntry Remember(SymbolManifest man, ArchiveObject obj, string? sha, string source,
                                   MidnightTail? tail, CryptoImportReport rep)
    {
        // A null tail, or one without a last row, clears every tail field and sets the carry to
        // zero.
        var entry = Stored(man, obj, sha, rep);
        entry.Source = source;
        if (tail?.LastRow is { } row)
        { entry.TailTimeMs = row.TimeMs; entry.TailPrice = row.Price; entry.TailQty = row.Qty; entry.TailBuyerIsMaker = row.BuyerIsMaker; entry.TailCarry = tail.Value.CarryOut; }
        else { entry.TailTimeMs = null; entry.TailPrice = null; entry.TailQty = null; entry.TailBuyerIsMaker = null; entry.TailCarry = 0; }
        return entry;
    }

    // ============================================================ общая часть

    private static List<(ArchiveObject, DateOnly)> Periods(IReadOnlyList<ArchiveObject> objs, Regex pattern,
                                                           string format, CryptoImportReport rep)
    {
        var list = new List<(ArchiveObject, DateOnly)>();
        foreach (var o in objs)
        {
            // Only the file name after the last slash is matched. A monthly capture gets "-01"
            // appended so both kinds parse as a day.
            var m = pattern.Match(o.Key[(o.Key.LastIndexOf('/') + 1)..]);
            if (!m.Success) { rep.Problems.Add("непонятный файл в архиве: " + o.Key); continue; }
            var value = format == "yyyy-MM" ? m.Groups[1].Value + "-01" : m.Groups[1].Value;
            list.Add((o, DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }
        return list.OrderBy(x => x.Item2).ToList();
    }

    /// <summary>
    /// A file is up to date only when it is stored, its tag matches the listing and it was parsed
    /// by the current parser version.
    /// </summary>
    private static bool UpToDate(SymbolManifest man, ArchiveObject obj) =>
        man.Files.TryGetValue(obj.Key, out var e) && e.Status == "stored" && e.ETag == obj.ETag
        && e.ParserVersion == ParserVersion;

    /// <summary>
    /// On New, Path is the temporary zip, which the caller must delete, and Sha is its hash.
    /// </summary>
    private readonly record struct Fetched(Got Kind, string? Path = null, string? Sha = null);

    private async Task<Fetched> Fetch(ArchiveObject obj, SymbolManifest man, CryptoImportReport rep,
                                      CancellationToken ct, bool force = false)
    {
        // The byte count is computed on first use. The check uses the size from the listing,
        // before anything is downloaded.
        _used ??= UsedBytes(man.Symbol);
        var usedAfter = _used + obj.Size;

        if (usedAfter > _limits.BudgetBytes)
        {
            rep.Problems.Add($"бюджет места на крипту ({Gb(_limits.BudgetBytes)}) исчерпан: занято {Gb(_used.Value)}, файл {obj.Key} не скачан");
            rep.Stopped = true;
            return new Fetched(Got.Refused);
        }
        // The file's size is subtracted from free space, so the floor holds even after the
        // download.
        var disk = _limits.FreeBytes(_store.Root);
        if (disk - obj.Size < _limits.MinFreeBytes)
        {
            rep.Problems.Add($"на диске свободно {Gb(disk)} — меньше порога {Gb(_limits.MinFreeBytes)}, файл {obj.Key} не скачан");
            rep.Stopped = true;
            return new Fetched(Got.Refused);
        }

        // Temporary zips go into a tmp folder under the store root, which Sum leaves out of used
        // space. The random name keeps concurrent downloads apart.
        var tmp = Path.Combine(_store.Root, "tmp", Guid.NewGuid().ToString("N") + ".zip");
        var down = await _archive.DownloadAsync(obj.Key, tmp, ct);
        man.Files.TryGetValue(obj.Key, out var before);

        if (down.Status == DownloadStatus.NotInArchive)
        {
            // Сохранённое не перемечается из-за пропавшего в архиве файла.
            if (before?.Status != "stored") Mark(man, obj, "not-in-archive", null, null);
            return new Fetched(Got.NotInArchive);
        }
        if (down.Status == DownloadStatus.Failed)
        {
            // A stored entry keeps its status and only records the error. Each failure interrupts
            // the report and counts toward Halt.
            if (before?.Status == "stored") { before.Error = down.Error; before.CheckedAtUtc = Now; }
            else Mark(man, obj, "failed", null, down.Error);
            rep.Problems.Add(obj.Key + ": не скачан — " + down.Error);
            rep.Interrupted = true;
            _failedInRow++;
            return new Fetched(Got.Failed);
        }
        _failedInRow = 0;

        rep.BytesDownloaded += down.Size;
        rep.FilesRead++;
        // Метка сменилась, а содержимое то же: файл повторно не разбирается.
        if (!force && before != null && before.Status == "stored" && before.Sha256 == down.Sha256
            && before.ParserVersion == ParserVersion)
        {
            if (before.Source != null || !obj.Key.Contains("/aggTrades/", StringComparison.Ordinal))
            {
                before.ETag = obj.ETag; before.CheckedAtUtc = Now;
                File.Delete(down.Path!);
                rep.Journal.Add(obj.Key + ": метка сменилась, содержимое то же");
                return new Fetched(Got.Unchanged);
            }
        }
        return new Fetched(Got.New, down.Path, down.Sha256);
    }

    /// <summary>Прервать загрузку: исчерпано место или несколько файлов подряд не скачались.</summary>
    private bool Halt(CryptoImportReport rep)
    {
        // A report stopped by the budget or disk floor halts at once. Otherwise the run halts only
        // after the limit of consecutive failures is reached.
        if (rep.Stopped) return true;
        if (_failedInRow < FailuresInRow) return false;
        rep.Interrupted = true;
        if (!_haltSaid)
        {
            rep.Problems.Add($"сеть: {_failedInRow} файла подряд не скачаны — загрузка прервана, остальное в следующий раз");
            _haltSaid = true;
        }
        return true;
    }

    private void Mark(SymbolManifest man, ArchiveObject obj, string status, string? sha, string? error)
    {
        // An entry is created on first sight of a key. A null hash keeps the old one, while the
        // error is always overwritten, so null clears it.
        if (!man.Files.TryGetValue(obj.Key, out var e))
        {
            e = new ManifestEntry { Key = obj.Key };
            man.Files[obj.Key] = e;
        }
        e.Status = status;
        e.ETag = obj.ETag;
        e.Size = obj.Size;
        e.LastModifiedUtc = obj.LastModifiedUtc;
        if (sha != null) e.Sha256 = sha;
        e.Error = error;
        e.ParserVersion = ParserVersion;
        e.CheckedAtUtc = Now;

        // Any status but stored drops the source and tail, so UpToDate and TailOf cannot use them.
        if (status != "stored") Clear(e);
    }

    private static void Clear(ManifestEntry e)
    {
        e.Source = null; e.TailTimeMs = null;
        e.TailPrice = null; e.TailQty = null; e.TailBuyerIsMaker = null; e.TailCarry = null;
    }

    /// <summary>Помечает файл сохранённым и пересчитывает занятое место.</summary>
    private ManifestEntry Stored(SymbolManifest man, ArchiveObject obj, string? sha, CryptoImportReport rep)
    {
        Mark(man, obj, "stored", sha, null);
        // Recomputed after every accepted file, so the next budget check includes what was just
        // written.
        _used = UsedBytes(man.Symbol);
        return man.Files[obj.Key];
    }

    private void Refuse(SymbolManifest man, ArchiveObject obj, string? sha, CryptoImportReport rep, string why)
    {
        // A refused file is marked as a problem with its hash, and the reason is added to the
        // report.
        Mark(man, obj, "problem", sha, why);
        rep.Problems.Add(obj.Key + ": " + why);
    }

    private static void Note(SymbolManifest man, CsvFacts facts)
    {
        // The manifest keeps the largest number of decimal places seen so far.
        man.PriceDecimals = Math.Max(man.PriceDecimals, facts.PriceDecimals);
        man.QtyDecimals = Math.Max(man.QtyDecimals, facts.QtyDecimals);
    }

    /// <summary>Место, занятое хранилищем; чужие символы считаются один раз на каждый символ.</summary>
    private long UsedBytes(string symbol)
    {
        if (!Directory.Exists(_store.Root)) return 0;
        // A trailing separator is added so that the prefix test does not treat a sibling directory
        // such as ".../ABCD/" as part of ".../ABC/".
        var own = Path.GetFullPath(_store.SymbolDir(symbol)).TrimEnd(Path.DirectorySeparatorChar)
                  + Path.DirectorySeparatorChar;
        // Files of the other symbols are summed once per symbol in turn and cached; only this
        // symbol's directory is walked again on each call.
        if (_othersFor != symbol) { _othersBytes = null; _othersFor = symbol; }
        var others = _othersBytes ??= Sum(new DirectoryInfo(_store.Root).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => !f.FullName.StartsWith(own, StringComparison.Ordinal)));
        return others + (Directory.Exists(own)
            ? Sum(new DirectoryInfo(own).EnumerateFiles("*", SearchOption.AllDirectories))
            : 0);
    }

    private void Journal(string symbol, CryptoImportReport rep, string kind)
    {
        var dir = _store.SymbolDir(symbol);
        // Holds the problems of the last run of this kind. Identical problems are then logged as
        // one line instead of repeated.
        var lastProblemsPath = Path.Combine(dir, "import.last-" + kind);
        var now = string.Join("\n", rep.Problems);
        var old = File.Exists(lastProblemsPath) ? File.ReadAllText(lastProblemsPath) : "";

        // Те же проблемы, что в прошлый раз, пишутся одной строкой.
        var tape = new List<string>(rep.Journal);
        if (rep.Problems.Count > 0)
            tape.AddRange(now == old ? new[] { $"ПРОБЛЕМЫ те же, что в прошлый раз ({rep.Problems.Count})" }
                                     : rep.Problems.Select(p => "ПРОБЛЕМА " + p));

        // Nothing is written when there are no journal lines and the problems match the last run.
        if (tape.Count == 0 && now == old) return;
        Directory.CreateDirectory(dir);
        var stamp = Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        if (tape.Count > 0) File.AppendAllLines(Path.Combine(dir, "import.log"), tape.Select(l => stamp + " " + l));
        // The stored problem text is rewritten only when it changed, including to empty text once
        // the problems are gone.
        if (now != old) CryptoStore.WriteText(lastProblemsPath, now);
    }

    internal static long Sum(IEnumerable<FileInfo> files) =>
        files.Where(f => !f.FullName.Contains($"{Path.DirectorySeparatorChar}tmp{Path.DirectorySeparatorChar}")).Sum(f => f.Length);

    private static string Gb(long bytes) => $"{bytes / 1.073741824e9:0.0} ГБ";
    /// <summary>
    /// Shortens a hash to its first eight characters for journal lines.
    /// </summary>
    private static string Short(string sha) => sha.Length > 8 ? sha[..8] : sha;
    private static string Utc(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    /// <summary>
    /// Limits echoed responses in error messages to 200 characters.
    /// </summary>
    private static string Trim(string s) => s.Length <= 200 ? s : s[..200];
    /// <summary>
    /// New carries a temporary file and hash. Unchanged means the content matched a stored entry.
    /// Refused means the budget or disk floor blocked the download.
    /// </summary>
    private enum Got { New, Unchanged, NotInArchive, Failed, Refused }

    /// <summary>
    /// Текущий интервал финансирования символа по справочнику биржи; 8 ч, если символа в
    /// справочнике нет, и null, если справочник не получен.
    /// </summary>
    private async Task<int?> CurrentInterval(string symbol, CryptoImportReport rep, CancellationToken ct)
    {
        try
        {
            // Any failure except cancellation, including a bad shape, returns null with a journal
            // line. The first row with this symbol and an integer interval wins.
            using var doc = JsonDocument.Parse(await _archive.GetTextAsync($"{RestBase}/fapi/v1/fundingInfo", ct));
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("fundingInfo: not a list");
            foreach (var row in doc.RootElement.EnumerateArray())
                if (row.TryGetProperty("symbol", out var s) && s.GetString() == symbol
                    && row.TryGetProperty("fundingIntervalHours", out var h) && h.TryGetInt32(out var hours))
                    return hours;
            return 8; // символа нет в справочнике — обычный интервал
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            rep.Journal.Add("интервал финансирования биржи не получен: " + e.Message);
            return null;
        }
    }

    /// <summary>Время начисления округляется до ближайшего часа.</summary>
    private static FundingRate OnHour(FundingRate r) =>
        r with { TimeMs = (r.TimeMs + Hour / 2) / Hour * Hour };

    /// <summary>
    /// Интервал для новой записи: расстояние до предыдущей, если оно совпадает с интервалом
    /// соседа или текущим, иначе интервал соседа.
    /// </summary>
    private static int IntervalOf(long time, Dictionary<long, FundingRate> all, int? current)
    {
        // Scans every key for the latest one before the new record. With none, the current
        // interval is used, or 8 when that is unknown.
        var prev = all.Keys.Where(t => t < time).DefaultIfEmpty(long.MinValue).Max();
        if (prev == long.MinValue) return current ?? 8;
        var hours = (time - prev) / Hour;
        var neighbor = all[prev].IntervalHours;
        // For example, with a neighbour interval of 8 and a current interval of 4, a 4 h distance
        // gives 4, and a 16 h distance gives 8.
        return hours == neighbor || hours == current ? (int)hours : neighbor;
    }

    /// <summary>История ставок финансирования биржи (fundingRate); интервал ставится 8 ч.</summary>
    public static List<FundingRate> ParseRestFunding(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("fundingRate: not a list (" + Trim(json) + ")");
        // Every record gets an 8 h interval; the pre-archive and gap fills replace it through
        // IntervalOf. Rates accept a sign, a decimal point and an exponent, with invariant
        // culture.
        return doc.RootElement.EnumerateArray().Select(r => new FundingRate(
            r.GetProperty("fundingTime").GetInt64(),
            8,
            decimal.Parse(r.GetProperty("fundingRate").GetString()!,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture))).ToList();
    }
}
