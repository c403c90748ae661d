/*
 * Builds two Markdown reports for one instrument and writes each to a file in the given directory.
 * WriteImport only formats the bar, tick and correction results it is given. WriteData does its
 * own reading: it loads the stored bar files, runs FrontMonthAnalysis on them, reads MotiveWave
 * roll dates from the cache and scans the tick folders on disk. Both methods build their text in a
 * StringBuilder and hand it to Save, which returns the written path. The shared helpers Ny, N and
 * Ru fix the formats: New York time for timestamps and Russian-culture numbers.
 */
using System.Globalization;
using System.Text;
using FuturesTester.Data.Analysis;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Cli;

/// <summary>
/// Отчёты для человека по образцу C:\FuturesTester-python\reports. Всё
/// программно, никакие данные руками. Время везде — Нью-Йорк.
///
/// Сегменты контракта и переходы считает ядро
/// <see cref="FrontMonthAnalysis"/>.
/// </summary>
internal static class Reports
{
    /// <summary>Порог полного торгового дня в минутах (весь день 18:00–17:00 — 1380 минут).</summary>
    private const int FullDayMinutes = 1370;

    /// <summary>Нижняя граница почти полного дня в минутах; короче — короткий день.</summary>
    private const int NearFullMinutes = 1200;

    // ── Импорт ───────────────────────────────────────────────────────────────

    public static string WriteImport(string dir, Instrument instrument,
        IReadOnlyList<BarImportResult> bars, IReadOnlyList<TickImportResult> ticks,
        IReadOnlyList<CorrectionOutcome>? corrections = null)
    {
        // The report is built in memory and written once at the end by Save, so nothing is on disk
        // until every section has been appended.
        var sb = new StringBuilder();
        sb.AppendLine($"# Импорт котировок {instrument.Root}").AppendLine();
        sb.AppendLine($"Сделан {DateTime.Now:yyyy-MM-dd HH:mm}. Источник — кэш MotiveWave, только чтение.").AppendLine();

        sb.AppendLine("## Минутные бары").AppendLine();
        sb.AppendLine(
            "Сохранённая минута меняется только если это последняя минута прошлой выгрузки "
            + "(она могла быть ещё не закрыта). Любое другое расхождение — конфликт: сохранённая "
            + "версия остаётся, обе версии перечислены ниже. Исключение — день, который MotiveWave "
            + "пересобрал и где наши тики показывают, что кэш точнее: импорт заменяет его сам, с "
            + "копией файла и журналом (D-156); конфликты ниже — уже после замены.")
          .AppendLine();
        // Each header has ten columns, and each row appended in the loop below must keep the same
        // ten cells in the same order, or the Markdown table breaks.
        sb.AppendLine("| Источник | Контракт | Файлов | Ошибок файлов | Баров прочитано | Расчётных цен (не сделки) | Баров в хранилище | "
                    + "Отброшено: цена вне шага / OHLC / объём | Обновлена последняя минута | Конфликтов |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|");
        foreach (var f in bars)
            sb.AppendLine($"| {f.Folder.Source} | {f.Folder.Contract} | {f.FilesRead} | {f.FileErrors.Count} | {N(f.BarsDecoded)} | "
                        + $"{N(f.SettlementMarkers)} | {N(f.BarsStored)} | "
                        + $"{f.RejectedOffGrid} / {f.RejectedInconsistent} / {f.RejectedVolume} | "
                        + $"{f.UpdatedLastMinute} | {f.Conflicts.Count} |");

        // A null or empty corrections list skips this block entirely, so no empty heading is
        // printed.
        if (corrections is { Count: > 0 })
        {
            sb.AppendLine().AppendLine("Дни конфликтов, не перестановки — замена по тикам (D-156):").AppendLine();
            foreach (var c in corrections)
                sb.AppendLine($"- {(c.Corrected ? "заменено" : c.Failed is not null ? "ОШИБКА" : "оставлено")}: "
                            + $"`{c.Describe()}`");
        }

        // Each source/contract pair that has file errors gets its own list; pairs without errors
        // add nothing here.
        foreach (var f in bars.Where(b => b.FileErrors.Count > 0))
        {
            sb.AppendLine().AppendLine($"Ошибки {f.Folder.Source}/{f.Folder.Contract}:").AppendLine();
            foreach (var e in f.FileErrors)
                sb.AppendLine($"- `{e}`");
        }

        // Unsupported files are listed apart from errors, so they do not add to the error count in
        // the table.
        foreach (var f in bars.Where(b => b.FilesUnsupported.Count > 0))
        {
            sb.AppendLine().AppendLine(
                $"Пропущены как известный неподдерживаемый вариант {f.Folder.Source}/{f.Folder.Contract} (не ошибка):").AppendLine();
            foreach (var e in f.FilesUnsupported)
                sb.AppendLine($"- `{e}`");
        }

        foreach (var f in bars.Where(b => b.Conflicts.Count > 0))
        {
            // The heading shows the full conflict count, but the table below is capped at the
            // first 200 conflicts. With 350 conflicts, the heading says 350 and 200 rows follow.
            sb.AppendLine().AppendLine($"Конфликты {f.Folder.Source}/{f.Folder.Contract} (показано до 200 из {f.Conflicts.Count}; в цене — тики):").AppendLine();
            sb.AppendLine("| Минута (Нью-Йорк) | Сохранено O/H/L/C/объём | В кэше O/H/L/C/объём |");
            sb.AppendLine("|---|---|---|");
            // Each row puts the stored bar next to the cached bar for the same minute. The time
            // comes from the stored bar only.
            foreach (var c in f.Conflicts.Take(200))
                sb.AppendLine($"| {Ny(c.Stored.OpenTimeMs)} | {c.Stored.Open}/{c.Stored.High}/{c.Stored.Low}/{c.Stored.Close}/{c.Stored.Volume} | "
                            + $"{c.Cache.Open}/{c.Cache.High}/{c.Cache.Low}/{c.Cache.Close}/{c.Cache.Volume} |");
        }

        // If there are no tick results, the whole tick section, heading included, is left out.
        if (ticks.Count > 0)
        {
            sb.AppendLine().AppendLine("## Тики").AppendLine();
            sb.AppendLine("Тики сливаются по часам: для каждого часа берётся самая полная версия "
                        + "(наша сохранённая, отдельный файл или архив MotiveWave). Сохранённый час никогда "
                        + "не удаляется и не уменьшается.").AppendLine();
            sb.AppendLine("| Контракт | Версий часов прочитано | Часов с разными версиями | Часов добавлено | "
                        + "Часов дополнено | Часов оставлено из хранилища | Дней записано | Дней без изменений | "
                        + "Тиков в записанных днях | Ошибок |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|");
            foreach (var t in ticks)
                sb.AppendLine($"| {t.Folder.Contract} | {N(t.HoursRead)} | {N(t.HoursWithDifferingVersions)} | {N(t.HoursAdded)} | "
                            + $"{N(t.HoursGrown)} | {N(t.HoursKeptStored)} | {t.DaysWritten} | {t.DaysUnchanged} | "
                            + $"{N(t.TicksInWrittenDays)} | {t.Errors.Count} |");

            // This second table lists, per contract, the rejected ticks and the ticks whose quote
            // was partly zeroed. The note after it says which counts mean a dropped tick.
            sb.AppendLine().AppendLine("| Контракт | Цена вне шага | Объём ≤ 0 | Без bid/ask | Отрицательный объём котировки | Перевёрнутая котировка (bid ≥ ask) |");
            sb.AppendLine("|---|---|---|---|---|---|");
            foreach (var t in ticks)
                sb.AppendLine($"| {t.Folder.Contract} | {N(t.RejectedOffGrid)} | {N(t.RejectedSize)} | {N(t.MissingQuote)} | "
                            + $"{N(t.BadQuoteSize)} | {N(t.CrossedQuote)} |");
            sb.AppendLine().AppendLine("Цена вне шага и объём ≤ 0 — тик отброшен. Остальное — тик сохранён, "
                        + "проблемная часть котировки записана нулём, сторона при перевёрнутой котировке не угадывается.");

            foreach (var t in ticks.Where(t => t.Errors.Count > 0))
            {
                sb.AppendLine().AppendLine($"Ошибки тиков {t.Folder.Contract}:").AppendLine();
                // At most 50 errors are listed per contract, and unlike the conflict list, the
                // heading does not give the total.
                foreach (var e in t.Errors.Take(50))
                    sb.AppendLine($"- `{e}`");
            }
        }

        // The file name carries the instrument root, so running it again for the same root
        // overwrites the earlier import report.
        return Save(dir, $"import-{instrument.Root}.md", sb);
    }

    // ── Данные ───────────────────────────────────────────────────────────────

    public static string WriteData(string dir, Instrument instrument, DataStore store, MwCache cache)
    {
        // Files from the "rithmic" source sort first. OrderBy is stable, so the other sources keep
        // the order StoredBarFiles returned. Each file is read completely into memory here.
        var barFiles = store.StoredBarFiles(instrument.Root)
            .OrderBy(f => f.Source == "rithmic" ? 0 : 1)
            .Select(f => (provider: f.Source, contract: f.Contract, bars: BarFile.Read(f.Path)))
            .ToList();

        // For metals, the analysis gets a delegate that returns each contract's first notice day.
        // Other roots pass null and use the analysis default, which the roll table header calls
        // expiration.
        var metals = SessionCalendar.IsMetals(instrument.Root);
        var metalsCalendar = SessionCalendar.ForRoot(instrument.Root);
        // У металлов дни до перехода считаются до первого дня поставки.
        var analysis = FrontMonthAnalysis.Run(instrument,
            barFiles, metals
                ? c => ContractRollCalendar.FirstNoticeDay(c, metalsCalendar)
                : null);

        // Бары каждого контракта, слитые по источникам.
        var barsByContract = barFiles
            .GroupBy(x => x.contract)
            .ToDictionary(g => g.Key, g => FrontMonthAnalysis.MergeSources(g.Select(x => x.bars)));

        // All timestamps in this report go through Ny, and all counts through N.
        var sb = new StringBuilder();
        sb.AppendLine($"# Котировки {instrument.Root}: что у нас есть").AppendLine();
        sb.AppendLine($"Отчёт собран {DateTime.Now:yyyy-MM-dd HH:mm} из нашего хранилища (`data/`). "
                    + "Время — Нью-Йорк. Торговый день — с 18:00 предыдущего дня до 17:00, полный день = 1380 минут.")
          .AppendLine();

        sb.AppendLine("## Контракты в хранилище").AppendLine();
        sb.AppendLine("| Источник | Контракт | Баров | Первый бар | Последний бар |");
        sb.AppendLine("|---|---|---|---|---|");
        // Rows are sorted by contract, then by provider, so the sources of one contract sit next
        // to each other.
        foreach (var (provider, contract, rows) in barFiles.OrderBy(x => x.contract).ThenBy(x => x.provider))
        {
            // Empty files are skipped because rows[0] and rows[^1] would throw on them.
            if (rows.Length == 0) continue;
            sb.AppendLine($"| {provider} | {contract} | {N(rows.Length)} | {Ny(rows[0].OpenTimeMs)} | {Ny(rows[^1].OpenTimeMs)} |");
        }

        // Сегментация ядра — основной контракт дня по объёму.
        var frontDays = analysis.FrontDays;
        if (frontDays.Count > 0)
        {
            // Days fall into three buckets by bar count: 1370 or more is full, 1200 to 1369 is
            // near full, and under 1200 is short. A day with 1250 bars counts as near full.
            int full = frontDays.Count(d => d.Stat.BarCount >= FullDayMinutes);
            int nearFull = frontDays.Count(d => d.Stat.BarCount >= NearFullMinutes && d.Stat.BarCount < FullDayMinutes);
            var shortDays = frontDays.Where(d => d.Stat.BarCount < NearFullMinutes).ToList();

            sb.AppendLine().AppendLine("## Основной контракт по дням").AppendLine();
            sb.AppendLine("Основной контракт дня — тот, у которого за день самый большой объём.").AppendLine();
            // The first and last elements give the date range, which assumes the analysis returns
            // front days in date order.
            sb.AppendLine($"- Торговых дней с данными: **{frontDays.Count}**, "
                        + $"с {frontDays[0].Date:yyyy-MM-dd} по {frontDays[^1].Date:yyyy-MM-dd}.");
            sb.AppendLine($"- Полных (≥ {FullDayMinutes} минут): **{full}**.");
            sb.AppendLine($"- Почти полных ({NearFullMinutes}–{FullDayMinutes - 1} минут): **{nearFull}**.");
            sb.AppendLine($"- Коротких (< {NearFullMinutes} минут): **{shortDays.Count}** — список ниже. "
                        + "Это праздники и ранние закрытия или дыры в данных.");
            sb.AppendLine($"- Будних дней без данных вообще: **{analysis.MissingWeekdays.Count}** — список ниже.");

            sb.AppendLine().AppendLine("### Объём основного контракта по годам").AppendLine();
            sb.AppendLine("| Год | Дней | Средний объём за день | Минут в среднем за день |");
            sb.AppendLine("|---|---|---|---|");
            // GroupBy keeps the order in which each year first appears. The average volume is cast
            // to long, which truncates the fraction.
            foreach (var group in frontDays.GroupBy(d => d.Date.Year))
                sb.AppendLine($"| {group.Key} | {group.Count()} | {N((long)group.Average(d => d.Stat.Volume))} "
                            + $"| {group.Average(d => d.Stat.BarCount):F0} |");

            sb.AppendLine().AppendLine("### Короткие дни").AppendLine();
            sb.AppendLine("| Дата | День недели | Контракт | Минут | Первый бар | Последний бар | Самая длинная дыра, мин |");
            sb.AppendLine("|---|---|---|---|---|---|---|");
            // Day names use the Russian culture's abbreviated forms to match the rest of the
            // report.
            foreach (var fd in shortDays)
                sb.AppendLine($"| {fd.Date:yyyy-MM-dd} | {Ru.DateTimeFormat.GetAbbreviatedDayName(fd.Date.DayOfWeek)} | "
                            + $"{fd.Contract} | {fd.Stat.BarCount} | {Ny(fd.Stat.FirstBarMs)} | {Ny(fd.Stat.LastBarMs)} | "
                            + $"{fd.Stat.MaxGapMinutes} |");

            sb.AppendLine().AppendLine("### Будни без данных").AppendLine();
            // Missing weekdays are printed as one comma-separated line rather than as a table.
            sb.AppendLine(analysis.MissingWeekdays.Count == 0
                ? "Нет."
                : string.Join(", ", analysis.MissingWeekdays.Select(d => $"{d:yyyy-MM-dd} ({Ru.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek)})")));
        }

        // The roll section is always written, even when the analysis found no front days, in which
        // case the table has only its header.
        sb.AppendLine().AppendLine("## Переходы на следующий контракт").AppendLine();
        sb.AppendLine("Переход — первый день, когда объём следующего контракта больше объёма текущего. "
                    + "Разница цен — следующий минус текущий в последнюю общую минуту дня перед переходом.").AppendLine();
        sb.AppendLine($"| Первый день нового | Из | В | Дней до {(metals ? "первого дня поставки" : "экспирации")} старого | Разница цен, пунктов |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var r in analysis.Rolls)
            sb.AppendLine($"| {r.FirstDate:yyyy-MM-dd} | {r.From} | {r.To} | {r.DaysBeforeExpiry} | "
                        + $"{r.SpreadPoints?.ToString("F2", Ru) ?? "—"}{(r.Backwards ? " ⚠ назад" : "")} |");

        // Сверка с MotiveWave: наша разница цен считается правилом ядра,
        // рядом — возраст общей минуты.
        var serverRolls = MwRollDates.Read(cache.Root, instrument.Root);
        // The MotiveWave comparison appears only when the cache has roll dates for this root.
        if (serverRolls.Count > 0)
        {
            sb.AppendLine().AppendLine("### Сверка разницы цен с MotiveWave").AppendLine();
            sb.AppendLine("MotiveWave хранит свои даты перехода и разницу цен (`roll_dates.json`). "
                        + "Берём последнюю общую минуту двух контрактов за 24 часа до перехода; её возраст указан в таблице. "
                        + "Близкое совпадение поддерживает правильность разбора контрактов "
                        + "и времени. Оговорка: MotiveWave, скорее всего, считал по тем же данным CQG, так что "
                        + "это проверка разбора, а не независимый источник.").AppendLine();
            sb.AppendLine("| Момент MotiveWave (Нью-Йорк) | Старый контракт | Разница MotiveWave | Наша разница | Возраст общей минуты, мин | Расхождение |");
            sb.AppendLine("|---|---|---|---|---|---|");
            foreach (var r in serverRolls)
            {
                // Следующий контракт — ближайший загруженный после уходящего.
                var nextContract = barsByContract.Keys
                    .Where(c => c.CompareTo(r.Expiring) > 0).Order().FirstOrDefault();
                // These defaults stay in place when either contract is missing from the merged
                // bars or no later contract is loaded. The row is then still printed with "нет
                // данных".
                string ours = "нет данных", delta = "—", age = "—";
                if (barsByContract.TryGetValue(r.Expiring, out var frontBars)
                    && nextContract != default && barsByContract.TryGetValue(nextContract, out var nextBars))
                {
                    // The spread at MotiveWave's roll moment is computed with the same analysis
                    // rule, using the merged bars of both contracts.
                    var (ourDiff, commonMs) = FrontMonthAnalysis.SpreadAt(instrument, frontBars, nextBars, r.AtMs);
                    if (ourDiff is { } d)
                    {
                        ours = d.ToString("F2", Ru);
                        // The difference is ours minus MotiveWave's. For example, 2,50 against
                        // 2,25 gives 0,25.
                        delta = (d - r.DiffPoints).ToString("F2", Ru);
                        // The age is the gap between the roll moment and the last common minute,
                        // divided by the calendar's minute length. When a spread is returned, the
                        // common minute is expected to be set, because the null-forgiving Value
                        // would throw otherwise.
                        age = ((r.AtMs - commonMs!.Value) / SessionCalendar.MinuteMs).ToString(Ru);
                    }
                }
                sb.AppendLine($"| {Ny(r.AtMs)} | {r.Expiring} | {r.DiffPoints.ToString("F2", Ru)} | {ours} | {age} | {delta} |");
            }
        }

        // The heading is written in both branches, so the section always appears. When no contract
        // has overlapping sources, it holds a note instead of a table.
        if (analysis.Overlaps.Count > 0)
        {
            sb.AppendLine().AppendLine("## Сверка источников по одному контракту").AppendLine();
            sb.AppendLine("| Контракт | Источники | Общих минут | Совпали полностью | Макс. разница закрытия, пунктов |");
            sb.AppendLine("|---|---|---|---|---|");
            foreach (var o in analysis.Overlaps)
                sb.AppendLine($"| {o.Contract} | {o.SourceA} / {o.SourceB} | {N(o.CommonMinutes)} | "
                            + $"{N(o.IdenticalMinutes)} | {o.MaxCloseDiffPoints.ToString("F2", Ru)} |");
        }
        else
        {
            sb.AppendLine().AppendLine("## Сверка источников по одному контракту").AppendLine();
            sb.AppendLine("Нет ни одного контракта, минутки которого есть и в CQG, и в Rithmic, "
                        + "поэтому прямой сверки источников нет.");
        }

        // Тики осмысленны только по основному контракту: у дальнего их единицы.
        AppendTicks(sb, store, instrument, frontDays);

        // Saved under a name with the instrument root, so a new run replaces the previous data
        // report for that root.
        return Save(dir, $"data-{instrument.Root}.md", sb);
    }

    /// <summary>
    /// Walks the ticks folder under the store root: one folder level per provider, then the
    /// instrument root, then one folder per contract, and counts ticks per daily file. It compares
    /// each file's date with the front-day map to count how much of the data falls on days when
    /// that contract was the front month.
    /// </summary>
    private static void AppendTicks(StringBuilder sb, DataStore store, Instrument instrument, IReadOnlyList<FrontDay> frontDays)
    {
        var ticksRoot = Path.Combine(store.Root, "ticks");
        // If there is no ticks folder, the whole tick section, heading included, is left out.
        if (!Directory.Exists(ticksRoot)) return;

        // This map needs one front day per date, because ToDictionary throws on a duplicate key.
        var frontByDay = frontDays.ToDictionary(d => d.Date, d => d.Contract);

        sb.AppendLine().AppendLine("## Тики").AppendLine();
        sb.AppendLine("Тики полезны для проверки исполнения, только когда контракт был основным: "
                    + "у дальнего контракта сделок единицы.").AppendLine();
        sb.AppendLine("| Источник | Контракт | Дней | Тиков | Дней, когда контракт был основным | Тиков в эти дни | Первый основной день |");
        sb.AppendLine("|---|---|---|---|---|---|---|");
        // Ordinal ordering keeps rows in the same order on every platform and culture.
        foreach (var providerDir in Directory.EnumerateDirectories(ticksRoot).Order(StringComparer.Ordinal))
        {
            var rootDir = Path.Combine(providerDir, instrument.Root);
            if (!Directory.Exists(rootDir)) continue;
            foreach (var dir in Directory.EnumerateDirectories(rootDir).Order(StringComparer.Ordinal))
            {
                // Folders whose names do not parse as a CQG symbol for this root are skipped
                // silently.
                if (!ContractSymbol.TryParseCqg(Path.GetFileName(dir), instrument.Root, out var c)) continue;
                int days = 0, frontDayCount = 0; long ticks = 0, frontTicks = 0;
                DateOnly? firstFront = null;
                foreach (var f in Directory.EnumerateFiles(dir, "*.t1.gz").Order(StringComparer.Ordinal))
                {
                    // The first ten characters of each file name must be a yyyy-MM-dd date. A
                    // shorter name, or one that does not parse, throws and stops the report.
                    var date = DateOnly.ParseExact(Path.GetFileName(f)[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    long n = TickFile.ReadCount(f);
                    days++; ticks += n;
                    // A file counts toward the front-day columns only when this contract was the
                    // front contract on that date.
                    if (frontByDay.TryGetValue(date, out var front) && front == c)
                    {
                        frontDayCount++; frontTicks += n;
                        // Files are visited in ordinal name order, and date-prefixed names sort in
                        // date order, so the first match is the earliest front day.
                        firstFront ??= date;
                    }
                }
                sb.AppendLine($"| {Path.GetFileName(providerDir)} | {c} | {days} | {N(ticks)} | {frontDayCount} | {N(frontTicks)} | {firstFront?.ToString("yyyy-MM-dd") ?? "—"} |");
            }
        }
    }

    // ── Общее ────────────────────────────────────────────────────────────────

    private static string Ny(long utcMs)
        => TradingCalendar.ToNewYork(utcMs).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Russian culture for every number in the reports: N0 groups thousands with spaces, and F2
    /// uses a comma as the decimal mark, so 12.5 prints as 12,50.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Whole numbers with thousand grouping and no decimals. For example, 1234567 prints as 1 234
    /// 567.
    /// </summary>
    private static string N(long v) => v.ToString("N0", Ru);

    private static string Save(string dir, string name, StringBuilder sb)
    {
        // Creates the directory if it is missing, then overwrites any existing file with the same
        // name.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
