/*
 * Runs a read-only health check on one futures root and collects coloured findings into a single
 * report. Run resolves the instrument and reads every stored minute file. It then builds the
 * continuous series from the first CME date up to lastCovered and trims unavailable days from both
 * ends. From there it checks duplicate feeds, segments, rolls, early-close days, history length
 * and freshness. The MotiveWave cache checks (folders, roll dates, daily candles) run only when a
 * cache is given. An unknown root, no files, a failing series build or no available day ends the
 * run early, returning the items gathered so far.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Checks;

/// <summary>
/// «Проверить этот инструмент» — ничего лишнего не спрашивается, судьба — только
/// из минутки и корня. Находки по уровням: красный — чинить сразу, жёлтый — смотреть,
/// зелёный — уровнем выше. Ничего не пишет, ничего не удаляет. Отчёт один на инструмент.
/// </summary>
public static class InstrumentCheck
{
    /// <summary>
    /// Month thresholds for History: under 6 months is red, under 50 and under 70 are two yellow
    /// grades, and 70 or more is green.
    /// </summary>
    public const int ViewOnlyMonths = 6;
    public const int TransferMonths = 50;
    public const int FullMonths = 70;

    /// <summary>Доля приблизительных переходов или переходов без разницы, выше которой — жёлтый.</summary>
    public const double ApproximateRollsShare = 0.10;

    /// <summary>
    /// An early-close day whose last minute ends at most this many minutes before the calendar
    /// close is counted as quiet rather than listed.
    /// </summary>
    public const int ShortDayQuietMinutes = 5;
    /// <summary>
    /// Tolerance in weekdays between our roll day and MotiveWave's, applied only when the
    /// MotiveWave rule text contains VOLUME.
    /// </summary>
    public const int VolumeRollBusinessDays = 2;

    /// <summary>С этой долей совпалых дней склейка считается проверенной на пересечении с MotiveWave.</summary>
    public const double DailyMatchShare = 0.95;

    public static CheckReport Run(
        string root, DataStore store, MwCache? cache, DateOnly lastCovered)
    {
        Instrument instrument;

        // An ArgumentException from ByRoot means the root is unknown; the report then holds only
        // this red item, because nothing below can run without the instrument.
        try
        {
            instrument = Instrument.ByRoot(root);
        }
        catch (ArgumentException exception)
        {
            return new CheckReport(root,
            [
                new CheckItem("Инструмент", CheckLevel.Red, exception.Message, null),
            ]);
        }

        // The first item is always green and describes tick size, point value, calendar, roll rule
        // and regular session hours in New York time.
        var items = new List<CheckItem>
        {
            new("Инструмент", CheckLevel.Green,
                $"{root}: шаг {instrument.TickSize}, ${instrument.PointValue} за пункт; " +
                $"календарь {Calendar(instrument.Calendar)}; " +
                $"переход {Roll(instrument.Roll)}; основная сессия {instrument.RthOpen:HH:mm}–{instrument.RthClose:HH:mm} Нью-Йорка"),
        };

        if (cache is not null)
        {
            items.Add(Cache(root, cache));
        }

        // Every stored bar file is read fully into memory here, keeping its source and contract so
        // that TwoFeeds can group by contract.
        var files = store.StoredBarFiles(root)
            .Select(f => (f.Source, f.Contract, Bars: BarFile.Read(f.Path)))
            .ToList();

        if (files.Count == 0)
        {
            items.Add(new CheckItem("Хранилище", CheckLevel.Red,
                "Минуток нет: импорт ещё не клал этот корень в хранилище", null));
            return new CheckReport(root, items);
        }

        // Details are sorted by contract, then by source. Empty files are listed as empty, and the
        // others show their first and last minute in New York time.
        items.Add(new CheckItem("Хранилище", CheckLevel.Green,
            $"{files.Count} файлов минуток, {files.Sum(f => (long)f.Bars.Length):N0} минут",
            files.OrderBy(f => f.Contract).ThenBy(f => f.Source)
                .Select(f => f.Bars.Length == 0
                    ? $"{f.Source} {f.Contract}: пусто"
                    : $"{f.Source} {f.Contract}: {f.Bars.Length:N0} минут, {Ny(f.Bars[0].OpenTimeMs)} … {Ny(f.Bars[^1].OpenTimeMs)}")
                .ToList()));

        items.Add(TwoFeeds(files));

        ContinuousSeries series;

        try
        {
            // Only InvalidDataException and ArgumentException are turned into a red item here; any
            // other exception escapes Run.
            series = new ContinuousSeries(
                root, CmeSchedule.FirstDate, lastCovered,
                ContractBarSource.Load(store, root), SessionCalendar.ForRoot(root));
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            items.Add(new CheckItem("Склейка", CheckLevel.Red, $"Серия не строится: {exception.Message}", null));
            return new CheckReport(root, items);
        }

        // Drops unavailable days at the start, reverses, drops them at the new start and reverses
        // back, so only the outer gaps go. Example: n n A n A n becomes A n A, and the inner gap
        // stays for Series to report.
        var days = series.Days
            .SkipWhile(d => !d.Available)
            .Reverse()
            .SkipWhile(d => !d.Available)
            .Reverse()
            .ToList();

        if (days.Count == 0)
        {
            items.Add(new CheckItem("Склейка", CheckLevel.Red, "Ни одного дня с основным контрактом", null));
            return new CheckReport(root, items);
        }

        items.Add(Series(days));

        // Keeps rolls whose first new day falls after the first kept day and no later than the
        // last one, so a roll on the very first day is left out.
        var rolls = series.Rolls.Where(r => r.FirstNewDate > days[0].Date && r.FirstNewDate <= days[^1].Date).ToList();
        items.Add(Rolls(rolls));

        if (cache is not null)
        {
            // Roll records come from the cache root, for this root only.
            items.Add(AgainstMotiveWave(rolls, MwRollDates.Read(cache.Root, root)));
        }

        items.Add(ShortDays(days));

        if (cache is not null)
        {
            items.Add(Daily(days, DailyCandles(cache, root), instrument));
        }

        // History and Freshness both use the trimmed dates, so leading or trailing days without a
        // main contract do not count.
        items.Add(History(days[0].Date, days[^1].Date));
        items.Add(Freshness(days[^1].Date, lastCovered));

        return new CheckReport(root, items);
    }

    /// <summary>
    /// Сверка максимума и минимума каждого дня склейки с дневками самих контрактов из кэша
    /// MotiveWave; день свечи — торговый день по календарю.
    /// </summary>
    public static CheckItem Daily(
        IReadOnlyList<ContractDay> days,
        IReadOnlyDictionary<ContractSymbol, IReadOnlyList<MwBar>> daily,
        Instrument instrument)
    {
        // compared counts days that had a candle to check; matched counts those whose high and low
        // agreed.
        var compared = 0;
        var matched = 0;
        var bad = new List<string>();

        foreach (var day in days.Where(d => d.Available))
        {
            // Days whose contract has no cached candles are skipped and do not count toward
            // compared.
            if (!daily.TryGetValue(day.Contract, out var candles))
            {
                continue;
            }

            // The first candle whose trading date equals the day is used; candle == default means
            // none was found.
            var candle = candles.FirstOrDefault(b => TradingCalendar.TradingDate(b.OpenTimeMs) == day.Date);

            if (candle == default)
            {
                continue;
            }

            compared++;

            // Our highs and lows are in ticks: they are compared with the converted candle values
            // and multiplied by TickSize only for display.
            var high = day.Bars.Max(b => b.High);
            var low = day.Bars.Min(b => b.Low);

            // Both candle prices must convert to whole ticks and equal ours; a price that fails to
            // convert counts as a mismatch.
            if (instrument.TryToTicks(candle.High, out var theirHigh) && instrument.TryToTicks(candle.Low, out var theirLow)
                && theirHigh == high && theirLow == low)
            {
                matched++;
            }
            else
            {
                bad.Add($"{day.Date:yyyy-MM-dd} {day.Contract}: у нас макс/мин {high * instrument.TickSize}/{low * instrument.TickSize}, у MotiveWave {candle.High}/{candle.Low}");
            }
        }

        if (compared == 0)
        {
            return new CheckItem("Дневки MotiveWave", CheckLevel.Yellow,
                "Сверить не с чем: дневок этих контрактов в кэше нет", null);
        }

        // Example: 19 of 20 gives 0.95, which meets DailyMatchShare and is green; 18 of 20 gives
        // 0.90 and is yellow.
        var share = (double)matched / compared;

        return new CheckItem("Дневки MotiveWave", share >= DailyMatchShare ? CheckLevel.Green : CheckLevel.Yellow,
            $"Максимум и минимум дня совпали в {matched} из {compared} ({share:P1}, порог {DailyMatchShare:P0})", bad);
    }

    /// <summary>
    /// Дневные свечи выбранного корня из кэша MotiveWave; если один контракт лежит в нескольких
    /// папках, берётся самая длинная закачка.
    /// </summary>
    public static IReadOnlyDictionary<ContractSymbol, IReadOnlyList<MwBar>> DailyCandles(
        MwCache cache, string root)
    {
        var result = new Dictionary<ContractSymbol, IReadOnlyList<MwBar>>();

        foreach (var folder in cache.FindContracts(root))
        {
            var bars = new List<MwBar>();

            // The part of the file name before the first dot is parsed as the week; files whose
            // prefix is not a number are skipped.
            foreach (var file in Directory.EnumerateFiles(folder.Path, "*.bar_data1440"))
            {
                if (!long.TryParse(Path.GetFileName(file).Split('.')[0], out var week))
                {
                    continue;
                }

                try
                {
                    // Candles with zero volume are dropped before counting.
                    bars.AddRange(MwBarFileReader.ReadDaily(AtomicFile.ReadAllBytes(file), week)
                        .Where(b => b.Volume > 0));
                }
                catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
                {
                    // Сломанный файл в кэше дневок не проверяется — рядом остальные.
                }
            }

            // A folder replaces the stored list only if it has strictly more candles, so on a tie
            // the first folder found stays; folders with no candles never enter the result.
            if (bars.Count > 0
                && (!result.TryGetValue(folder.Contract, out var current) || current.Count < bars.Count))
            {
                result[folder.Contract] = bars;
            }
        }

        return result;
    }

    private static CheckItem Cache(string root, MwCache cache)
    {
        var folders = cache.FindContracts(root).ToList();

        if (folders.Count == 0)
        {
            return new CheckItem("Кэш MotiveWave", CheckLevel.Yellow, $"Папок {root} в кэше нет (или у ленты другое имя корня)", null);
        }

        return new CheckItem("Кэш MotiveWave", CheckLevel.Green,
            $"{folders.Count} папок контрактов (только чтение)",
            folders.OrderBy(f => f.Contract).ThenBy(f => f.Source)
                .Select(f =>
                {
                    // Week ranges are cut to dates with Substring(0, 10) of the Ny format.
                    var weeks = MwCache.BarFiles(f).ToList();
                    return weeks.Count == 0
                        ? $"{f.Source} {f.Contract}: минуток нет"
                        : $"{f.Source} {f.Contract}: {weeks.Count} недель минуток, {Ny(weeks.Min(w => w.FirstMs)).Substring(0, 10)} … {Ny(weeks.Max(w => w.FirstMs)).Substring(0, 10)}";
                }).ToList());
    }

    /// <summary>
    /// В живых данных: один и тот же контракт в нескольких лентах — склейка считается
    /// по лучшей, а данные двух ящиков остаются отдельными файлами, и расхождение мимо них
    /// проскользнуть не должно.
    /// </summary>
    public static CheckItem TwoFeeds(
        IReadOnlyList<(string Source, ContractSymbol Contract, Bar[] Bars)> files)
    {
        var lines = new List<string>();
        var diverged = false;

        // Only contracts that appear in more than one file are examined.
        foreach (var duplicated in files.GroupBy(f => f.Contract).Where(g => g.Count() > 1))
        {
            // На отрезке Rithmic берётся только Rithmic: минуты других лент на нём
            // только сравниваются с ним.
            var rithmic = duplicated.FirstOrDefault(f => f.Source == "rithmic");

            // A group without a Rithmic file, or whose Rithmic file is empty, adds no line. With
            // no lines at all, the item reads as if no contract were in two feeds.
            if (rithmic.Bars is { Length: > 0 } rithmicBars)
            {
                // The comparison span runs from the first to the last Rithmic bar, taken by
                // position in the array.
                var from = rithmicBars[0].OpenTimeMs;
                var to = rithmicBars[^1].OpenTimeMs;
                var ours = rithmicBars.ToDictionary(b => b.OpenTimeMs);

                foreach (var other in duplicated.Where(f => f.Source != "rithmic"))
                {
                    // shared holds the other feed's minutes inside the span; common holds those
                    // with the same open time in Rithmic; differing holds same-time minutes whose
                    // bar values are not equal.
                    var shared = other.Bars.Where(b => b.OpenTimeMs >= from && b.OpenTimeMs <= to).ToList();
                    var common = shared.Count(b => ours.ContainsKey(b.OpenTimeMs));
                    var differing = shared.Count(b => ours.TryGetValue(b.OpenTimeMs, out var d) && d != b);
                    diverged |= differing > 0;

                    // Minutes outside the span are reported as taken from the other feed.
                    lines.Add($"{duplicated.Key}: {other.Source} {shared.Count:N0} минут на отрезке Rithmic (не берутся), общих {common:N0}, расходятся {differing:N0}; " +
                        $"вне отрезка берётся {other.Bars.Length - shared.Count:N0}");
                }
            }
        }

        return lines.Count == 0
            ? new CheckItem("Две ленты", CheckLevel.Green, "Ни один контракт не лежит в двух лентах")
            : new CheckItem("Две ленты", diverged ? CheckLevel.Yellow : CheckLevel.Green,
                (diverged ? "Есть контракт в двух лентах с разными минутами" : "Есть контракт в двух лентах, минуты совпадают")
                + " — по D-132 на отрезке Rithmic берётся только Rithmic", lines);
    }

    private static CheckItem Series(IReadOnlyList<ContractDay> days)
    {
        // After trimming, any unavailable day left is an inner gap.
        var gaps = days.Where(d => !d.Available).ToList();
        // Segments are counted only over available days.
        var segments = days.Where(d => d.Available).Select(d => d.Segment).Distinct().Count();

        var detail = $"{days.Count(d => d.Available)} торговых дней с основным контрактом, {days[0].Date:yyyy-MM-dd} … {days[^1].Date:yyyy-MM-dd}; " +
            $"ни одной минуты вне календаря CME; участков склейки {segments}";

        return gaps.Count == 0
            ? new CheckItem("Склейка", CheckLevel.Green, detail + "; дыр нет")
            : new CheckItem("Склейка", CheckLevel.Yellow,
                detail + $"; дней без основного контракта {gaps.Count} (подменой не закрываются, D-010)",
                gaps.Select(d => $"{d.Date:yyyy-MM-dd} {d.Contract}").ToList());
    }

    private static CheckItem Rolls(IReadOnlyList<RollSpread> rolls)
    {
        if (rolls.Count == 0)
        {
            return new CheckItem("Переходы", CheckLevel.Yellow,
                "Ни одного перехода внутри истории — склейку не на чем проверить", null);
        }

        // A roll counts as unlevelled when it has no difference or is approximate. Example: 2 of
        // 20 gives 0.10, still green because the test is <=, while 3 of 20 is yellow.
        var unlevelled = rolls.Where(r => r.DifferenceTicks is null || r.IsApproximate).ToList();
        var share = (double)unlevelled.Count / rolls.Count;

        return new CheckItem("Переходы", share <= ApproximateRollsShare ? CheckLevel.Green : CheckLevel.Yellow,
            $"{rolls.Count} переходов; приблизительных или без разницы {unlevelled.Count} ({share:P0}, порог {ApproximateRollsShare:P0})",
            rolls.Select(r => $"{r.FirstNewDate:yyyy-MM-dd} {r.From} → {r.To}: " +
                (r.DifferenceTicks is { } t
                    ? $"{t} тиков, общих минут {r.SampleCount}{(r.IsApproximate ? ", приблизительно" : "")}"
                    : "разницы нет — новый участок")).ToList());
    }

    /// <summary>
    /// Очерёдность переходов, текст правила — из записей старой настройки.
    /// </summary>
    public static CheckItem AgainstMotiveWave(IReadOnlyList<RollSpread> ours, IReadOnlyList<MwRoll> theirs)
    {
        var lines = new List<string>();
        var compared = 0;
        var matched = 0;

        foreach (var roll in ours)
        {
            // Records are matched by the expiring contract equal to our roll's From; the first
            // match is used.
            var record = theirs.FirstOrDefault(m => m.Expiring == roll.From);

            if (record is null)
            {
                lines.Add($"{roll.From}: у MotiveWave записи нет");
                continue;
            }

            compared++;

            // MotiveWave's roll moment is shifted one hour later before its trading date is taken
            // as their first day on the new contract.
            var theirNextDay = TradingCalendar.TradingDate(record.AtMs + 3_600_000L);
            var volumeRule = record.Rule.Contains("VOLUME", StringComparison.Ordinal);
            // The gap is counted from the earlier date to the later one. Example: ours Monday and
            // theirs Wednesday gives 2, which passes only under a volume rule.
            var shift = Weekdays(theirNextDay < roll.FirstNewDate ? theirNextDay : roll.FirstNewDate,
                theirNextDay < roll.FirstNewDate ? roll.FirstNewDate : theirNextDay);

            if (shift == 0 || (volumeRule && shift <= VolumeRollBusinessDays))
            {
                matched++;
            }

            // Every nonzero shift is listed, including those accepted by the volume tolerance.
            if (shift != 0)
            {
                lines.Add($"{roll.From}: у нас с {roll.FirstNewDate:yyyy-MM-dd}, у MotiveWave с {theirNextDay:yyyy-MM-dd} ({record.Rule})" +
                    (volumeRule && shift <= VolumeRollBusinessDays ? $" — в допуске: у MotiveWave переход по объёму, расхождение {shift} раб. дн." : ""));
            }
        }

        // With nothing compared the item is yellow, but lines still list the contracts lacking
        // records.
        if (compared == 0)
        {
            return new CheckItem("Переходы против MotiveWave", CheckLevel.Yellow,
                "Сверить не с чем: в roll_dates.json нет этих контрактов", lines);
        }

        // The note about the volume tolerance appears if any record carries VOLUME, not only the
        // compared ones.
        return new CheckItem("Переходы против MotiveWave", matched == compared ? CheckLevel.Green : CheckLevel.Yellow,
            $"Совпали {matched} из {compared}" +
            (theirs.Any(m => m.Rule.Contains("VOLUME", StringComparison.Ordinal)) ? $" (у MotiveWave переход по объёму — допуск {VolumeRollBusinessDays} рабочих дня)" : " (день в день)"),
            lines);
    }

    public static CheckItem ShortDays(IReadOnlyList<ContractDay> days)
    {
        var early = days.Where(d => d.Available && d.Session.IsEarlyClose).ToList();

        if (early.Count == 0)
        {
            return new CheckItem("Короткие дни", CheckLevel.Green, "Коротких дней в истории нет");
        }

        var lines = new List<string>();
        var onTime = 0;

        foreach (var day in early)
        {
            // The end of the last minute is its open time plus one minute.
            var last = day.Bars[^1].OpenTimeMs + SessionCalendar.MinuteMs;

            if (last == day.Session.CloseMs)
            {
                onTime++;
            }
            else if (last < day.Session.CloseMs - ShortDayQuietMinutes * SessionCalendar.MinuteMs)
            {
                // Only days ending more than the quiet window early get a line. Example: close
                // 13:00 and last minute ending 12:56 is quiet, while ending 12:54 is listed.
                // Substring(11) keeps just the time.
                lines.Add($"{day.Date:yyyy-MM-dd} {day.Contract}: последняя минута кончается в {Ny(last).Substring(11)}, по календарю закрытие {Ny(day.Session.CloseMs).Substring(11)}");
            }
        }

        // Every early day that is neither on time nor listed is counted as quiet.
        var quiet = early.Count - onTime - lines.Count;

        return new CheckItem("Короткие дни", lines.Count == 0 ? CheckLevel.Green : CheckLevel.Yellow,
            $"{early.Count} коротких дней: последняя минута = закрытию календаря в {onTime}, " +
            $"без сделок в последние ≤ {ShortDayQuietMinutes} мин — {quiet}, раньше — {lines.Count}", lines);
    }

    /// <summary>
    /// Сколько месяцев покрыто историей и что по такой истории можно делать.
    /// </summary>
    public static CheckItem History(DateOnly first, DateOnly last)
    {
        // Counts whole months, taking off one when the last day of the month is below the first.
        // Example: 2020-03-15 to 2024-03-14 gives 48 − 1 = 47, which is yellow at the transfer
        // level.
        var months = (last.Year - first.Year) * 12 + last.Month - first.Month - (last.Day < first.Day ? 1 : 0);

        var (level, note) = months < ViewOnlyMonths ? (CheckLevel.Red, "истории мало: только просмотр в Реплее")
            : months < TransferMonths ? (CheckLevel.Yellow, "короткая история: Реплей, ручной тест и перенос настроек с MNQ/MGC; своя «Проверка» закрыта")
            : months < FullMonths ? (CheckLevel.Yellow, "«Проверка» укороченная: окон «вперёд» одно-два")
            : (CheckLevel.Green, "полная «Проверка», как у MNQ и MGC");

        return new CheckItem("Длина истории", level, $"{months} месяцев ({first:yyyy-MM-dd} … {last:yyyy-MM-dd}) — {note}");
    }

    private static CheckItem Freshness(DateOnly last, DateOnly lastCovered)
    {
        var behind = 0;

        // Counts weekdays after the last data day up to lastCovered; holidays are not excluded.
        for (var day = last.AddDays(1); day <= lastCovered; day = day.AddDays(1))
        {
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
            {
                behind++;
            }
        }

        // Example: last data on a Friday and lastCovered the next Wednesday gives 3 and is green,
        // while Thursday gives 4 and is yellow.
        return new CheckItem("Свежесть", behind <= 3 ? CheckLevel.Green : CheckLevel.Yellow,
            $"Последний день с данными {last:yyyy-MM-dd}" +
            (behind == 0 ? " — последний день календаря" : $", позади календаря на {behind} будних дней") +
            (behind > 3 ? " — лента не обновляется" : ""));
    }

    /// <summary>
    /// Counts weekdays after from up to and including to; equal dates give 0.
    /// </summary>
    private static int Weekdays(DateOnly from, DateOnly to)
    {
        var count = 0;

        for (var day = from.AddDays(1); day <= to; day = day.AddDays(1))
        {
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Any group other than Metals is labelled as CME indices.
    /// </summary>
    private static string Calendar(CalendarGroup group) =>
        group == CalendarGroup.Metals ? "металлы COMEX" : "индексы CME";

    /// <summary>
    /// Any rule other than the gold rule gets the quarterly index text.
    /// </summary>
    private static string Roll(RollRule rule) =>
        rule == RollRule.GoldBeforeFirstNotice ? "G J M Q Z, за 2 рабочих дня до первого дня поставки" : "H M U Z, вторник перед третьей пятницей";

    /// <summary>
    /// Formats milliseconds as New York time "yyyy-MM-dd HH:mm"; callers slice it with Substring
    /// for the date or the time.
    /// </summary>
    private static string Ny(long ms) =>
        TradingCalendar.ToNewYork(ms).ToString("yyyy-MM-dd HH:mm");
}
