/*
 * Builds one Markdown report of same-minute import conflicts for an instrument and writes it under
 * the reports root. ConflictAudit.Run compares the data store with the MotiveWave cache and
 * returns conflicts per contract. For each contract the conflicts are grouped by trading day, and
 * ConflictDays.Of gives a verdict for each day. From these the code writes a day table, minute
 * tables for the days that are not a reshuffle, candidate lines for the known-errors file, and the
 * moved session edges. Text builds up in one StringBuilder and reaches disk only after every
 * contract is done, while console lines print as each contract finishes.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;

namespace FuturesTester.Cli;

/// <summary>
/// The same-day import conflicts — one report for every instrument. For each conflicting
/// minute it states which version — the one already stored or the one MotiveWave's cache holds —
/// is closer to the tick-derived OHLCV, and lists the days that are not a reshuffle with
/// their minutes and the session edges MotiveWave moved on them. Read-only apart from the
/// report file; a summary line per contract goes to the console.
/// </summary>
internal static class ConflictsCommand
{
    /// <summary>
    /// Returns 0 whenever it gets to the end, so the exit code does not show whether any conflicts
    /// were found.
    /// </summary>
    public static int Run(Options opts, Instrument instrument)
    {
        var byContract = ConflictAudit.Run(instrument, new DataStore(opts.DataRoot), new MwCache(opts.CacheRoot));
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Конфликты минут {instrument.Root}: какая версия ближе к нашим тикам").AppendLine();
        sb.AppendLine($"Собрано {DateTime.Now:yyyy-MM-dd HH:mm}; только чтение. Конфликт — сохранённая у нас минута, " +
                      "которую MotiveWave потом пересобрал в кэше. Расстояние до минуты из тиков — тики максимума, " +
                      "минимума, закрытия плюс разница объёма. «Перестановка» (D-140) — те же максимум, минимум и " +
                      "объём (допуск 0,2 % или 2 контракта), кэш не добавил минут в день, открытие/закрытие на краю " +
                      "сессии не хуже кэша по тикам; при тиках — сохранённый объём сходится с ними и сохранённая версия " +
                      "не дальше 3 расстояний кэша + 5 на минуту: импорт не краснеет. " +
                      "Остальные дни — сверка и `correct-bars` (D-029).")
           .AppendLine();
        // With no contracts the file still gets written, holding only the header and this line,
        // and nothing is printed per contract.
        if (byContract.Count == 0)
            sb.AppendLine("Конфликтов нет.");
        foreach (var c in byContract)
        {
            sb.AppendLine($"## {c.Folder.Source}/{c.Folder.Contract}: {c.Conflicts.Count} минут").AppendLine();
            sb.AppendLine("| Торговый день | Минут | Ближе кэш | Ближе сохранённая | Поровну | Тиков нет | Объём: сохранено / кэш / тики | До тиков: сохр. / кэш | Перестановка |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
            // Ordering by the date key makes every section chronological, whatever order the audit
            // returned.
            foreach (var day in c.Conflicts.GroupBy(x => x.Date).OrderBy(g => g.Key))
            {
                // These totals cover only the conflicting minutes of the day, not the whole
                // trading day.
                long storedVolume = day.Sum(x => x.Stored.Volume), cacheVolume = day.Sum(x => x.Cache.Volume);
                // Single throws unless ConflictDays.Of yields exactly one verdict for the one
                // group passed in.
                var verdict = ConflictDays.Of(day, c.Import).Single();
                string reshuffle = verdict.IsReshuffle ? "да"
                    : "**нет**: " + string.Join(", ", verdict.NotReshuffleBecause);
                // The distances come from the verdict, not from summing the minutes here, and show
                // as a dash when the verdict carries no tick data.
                string ticks = verdict.Ticks is { } td ? $"{td.StoredDistance:N0} / {td.CacheDistance:N0}" : "—";
                // Tick volume is shown only when every minute has a tick bar. For example, three
                // minutes with two tick bars give a dash, not a partial sum.
                string fromTicks = day.All(x => x.FromTicks is not null) ? day.Sum(x => x.FromTicks!.Value.Volume).ToString("N0") : "—";
                // Closer is matched as exact strings, so a value outside the four listed still
                // counts in the minutes column but in none of the others.
                sb.AppendLine($"| {day.Key:yyyy-MM-dd} | {day.Count()} | {day.Count(x => x.Closer == "cache")} | {day.Count(x => x.Closer == "stored")} " +
                              $"| {day.Count(x => x.Closer == "same")} | {day.Count(x => x.Closer == "no ticks")} " +
                              $"| {storedVolume:N0} / {cacheVolume:N0} / {fromTicks} | {ticks} | {reshuffle} |");
            }
            sb.AppendLine();
            // The minutes of every day that is not a reshuffle.
            foreach (var day in c.Conflicts.GroupBy(x => x.Date).OrderBy(g => g.Key)
                         .Where(g => !ConflictDays.Of(g, c.Import).Single().IsReshuffle))
            {
                sb.AppendLine($"Минуты {day.Key:yyyy-MM-dd} (не перестановка; Нью-Йорк; O/H/L/C/V в тиках цены):").AppendLine();
                sb.AppendLine("| Минута | Сохранено | Кэш | Тики |").AppendLine("|---|---|---|---|");
                // Minutes appear in their order within the group, with stored open times shown in
                // New York time.
                foreach (var x in day)
                    sb.AppendLine($"| {TradingCalendar.ToNewYork(x.Stored.OpenTimeMs):HH:mm} | {Fingerprint(x.Stored)} | {Fingerprint(x.Cache)} | {(x.FromTicks is { } ft ? Fingerprint(ft) : "—")} |");
                sb.AppendLine();
            }
            // The torn days — one line per not-a-reshuffle day for tools/known-import-errors.txt.
            var tornDays = c.Conflicts.GroupBy(x => x.Date).OrderBy(g => g.Key)
                .Select(g => ConflictDays.Of(g, c.Import).Single())
                .Where(x => !x.IsReshuffle)
                .ToList();
            if (tornDays.Count > 0)
            {
                sb.AppendLine("Строки для `tools/known-import-errors.txt`, если день разобран и оставлен "
                              + "(третья часть — почему; новая пересборка дня — новый отпечаток, снова красный):").AppendLine();
                foreach (var day in tornDays)
                    sb.AppendLine($"    bars {c.Folder.Source}/{c.Folder.Contract} | {day.Describe()} | …");
                sb.AppendLine();
            }
            // The session edges whose opening/closing MotiveWave changed.
            var moved = c.Conflicts.Where(x => c.Import.EdgeChanged.Contains(x.Stored.OpenTimeMs)).ToList();
            if (moved.Count > 0)
            {
                sb.AppendLine("Края сессии с другим открытием/закрытием (Нью-Йорк; открытие/закрытие: сохранено → кэш → тики):").AppendLine();
                foreach (var x in moved)
                    sb.AppendLine($"- {TradingCalendar.ToNewYork(x.Stored.OpenTimeMs):yyyy-MM-dd HH:mm}: {x.Stored.Open}/{x.Stored.Close} → {x.Cache.Open}/{x.Cache.Close}" +
                                  (x.FromTicks is { } ct ? $" → {ct.Open}/{ct.Close}" : ""));
                sb.AppendLine();
            }
            // Same string match as the day table, so the totals agree with the summed columns.
            int cache = c.Conflicts.Count(x => x.Closer == "cache"), stored = c.Conflicts.Count(x => x.Closer == "stored");
            sb.AppendLine($"Итого: ближе кэш {cache}, ближе сохранённая {stored}, поровну {c.Conflicts.Count(x => x.Closer == "same")}, " +
                          $"тиков нет {c.Conflicts.Count(x => x.Closer == "no ticks")}.").AppendLine();
            Console.WriteLine($"{c.Folder.Source}/{c.Folder.Contract}: {c.Conflicts.Count} conflicts, cache closer {cache}, stored closer {stored}, " +
                              $"days {c.Conflicts.Select(x => x.Date).Distinct().Count()} ({c.Conflicts.Min(x => x.Date):yyyy-MM-dd} … {c.Conflicts.Max(x => x.Date):yyyy-MM-dd})");
        }
        // The directory is created if missing, and the file with the same name is overwritten on
        // every run.
        Directory.CreateDirectory(opts.ReportsRoot);
        string path = Path.Combine(opts.ReportsRoot, $"conflicts-{instrument.Root}.md");
        File.WriteAllText(path, sb.ToString());
        Console.WriteLine($"Report: {path}");
        return 0;
    }

    /// <summary>
    /// Joins open, high, low, close and volume with slashes so two versions of a minute can be
    /// compared at a glance.
    /// </summary>
    internal static string Fingerprint(Data.Storage.Bar b) => $"{b.Open}/{b.High}/{b.Low}/{b.Close}/{b.Volume}";
}
