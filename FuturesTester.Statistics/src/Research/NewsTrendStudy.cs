using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Statistics.News;

namespace FuturesTester.Statistics.Research;

/// <summary>
/// Исследование «новость и тренд». Для каждого дня снимаются сигналы до новости и сразу
/// после неё: тренд на 5- и 15-минутном разрезе, движение с открытия сессии, разгон за
/// 120 минут, первые 5 и 15 минут после выхода. К ним добавляется исход до закрытия
/// основной сессии. Получается одна строка на день.
/// </summary>
public static class NewsTrendStudy
{
    public const string M5 = "Тренд M5 до новости";
    public const string M15 = "Тренд M15 до новости";
    public const string Session = "С открытия сессии (18:00) до новости";
    /// <summary>«Разгон»: движение за 120 минут до новости.</summary>
    public const string Run = "Разгон за 120 мин до новости (по нему)";
    public const string First5 = "Первые 5 мин после новости";
    public const string First15 = "Первые 15 мин после новости";

    private const long Minute = 60_000;

    /// <summary>
    /// Тренд перед моментом <paramref name="beforeMs"/>. Он есть, когда закрытие последней
    /// свечи лежит по ту же сторону EMA, куда сдвинулась EMA за три свечи. Этот сдвиг
    /// должен быть не меньше 10% среднего размаха последних 14 свечей.
    /// </summary>
    /// <param name="barMinutes">Горизонт свечи: 1, 2, 5, 15 — любое целое число минут ≥ 1.</param>
    /// <param name="emaLength">Период EMA.</param>
    public static int Trend(IReadOnlyList<Bar> minutes, long beforeMs, int barMinutes, int emaLength = 20)
    {
        // Свечи строятся от первой до последней в сетке: так порядок один и тот же
        // для любого числа минут, а не только для делителей часа.
        var bars = new List<(int high, int low, int close)>();
        long current = long.MinValue;
        foreach (var bar in minutes)
        {
            // Bucket start is the open time floored to a multiple of barMinutes; e.g. 15-minute
            // bars put 10:07 into the 10:00 bucket. Minutes must be sorted by open time.
            long key = bar.OpenTimeMs / (barMinutes * Minute) * (barMinutes * Minute);
            // A bucket counts only if it ends by beforeMs; the first unfinished bucket stops the
            // loop, so later minutes never contribute.
            if (key + barMinutes * Minute > beforeMs) break; // незакрытую в тренд не берём
            if (key != current)
            {
                bars.Add((bar.High, bar.Low, bar.Close));
                current = key;
            }
            else
            {
                // Inside a bucket the high and low widen and the close follows the latest minute.
                bars[^1] = (Math.Max(bars[^1].high, bar.High), Math.Min(bars[^1].low, bar.Low), bar.Close);
            }
        }

        // Баров мало — тренда нет.
        if (bars.Count < emaLength + 3) return 0;

        // Затравка EMA — простое среднее первых emaLength закрытий.
        const int rangeSpan = 14;
        // Standard EMA smoothing; with emaLength 20 the multiplier is 2/21, about 0.095.
        double multiplier = 2d / (emaLength + 1);
        double ema = bars.Take(emaLength).Average(x => x.close);

        var emas = new List<double> { ema };
        // emas starts with the seed at index emaLength-1, so it holds bars.Count-emaLength+1
        // values, at least 4 given the count check, which makes emas[^4] valid.
        for (int i = emaLength; i < bars.Count; i++)
        {
            ema += multiplier * (bars[i].close - ema);
            emas.Add(ema);
        }

        // True range over the last 14 bars, each using the previous close; the index i-1 needs at
        // least 15 bars, which holds only while emaLength is 12 or more.
        double range = Enumerable.Range(bars.Count - rangeSpan, rangeSpan).Average(i =>
            Math.Max(bars[i].high, bars[i - 1].close) - Math.Min(bars[i].low, bars[i - 1].close));

        // EMA change over the last three bars.
        double emaShift = emas[^1] - emas[^4];
        double minShift = 0.1 * range;

        // Both directions require the shift to be strictly nonzero, so a flat EMA with zero range
        // still gives no trend.
        if (bars[^1].close > ema && emaShift >= minShift && emaShift > 0) return +1;
        if (bars[^1].close < ema && -emaShift >= minShift && emaShift < 0) return -1;
        return 0;
    }

    public static StudyDay? Day(DateOnly date, IReadOnlyList<Bar> minutes, NewsMoment? news)
    {
        // Основная сессия: 9:30–16:00 по Нью-Йорку.
        long rthOpen = TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(9, 30)));
        long rthClose = TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(16, 0)));

        var rth = minutes.Where(b => b.OpenTimeMs >= rthOpen && b.OpenTimeMs < rthClose).ToArray();
        // A full 9:30–16:00 session has 390 minutes; fewer than 360 marks a short or gappy day
        // with no outcome.
        if (rth.Length < 360 || minutes.Count == 0) return null; // короткий день — без исхода

        int open = rth[0].Open;
        int lastClose = rth[^1].Close;
        int dayHigh = rth.Max(b => b.High);
        int dayLow = rth.Min(b => b.Low);
        // Guards the division by the day's range below.
        if (dayHigh <= dayLow) return null;

        // Без новости момент отсчёта — 10:00 по Нью-Йорку.
        long newsMs = news?.TimeMs ?? TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(10, 0)));
        int atMoment = IndexAtOrAfter(minutes, newsMs);
        // The reference minute must start within 5 minutes of the moment, and the moment must be
        // at least 30 minutes before the close, or the day is skipped.
        if (atMoment < 0 || minutes[atMoment].OpenTimeMs - newsMs > 5 * Minute || newsMs >= rthClose - 30 * Minute)
            return null;

        int momentOpen = minutes[atMoment].Open;
        // Nonempty, since minutes[atMoment] opens before rthClose by the check above.
        var onward = minutes.Skip(atMoment).Where(b => b.OpenTimeMs < rthClose).ToArray();
        int onwardHigh = onward.Max(b => b.High);
        int onwardLow = onward.Min(b => b.Low);

        var signals = new List<SignalOutcome>
        {
            new(M5, Trend(minutes, newsMs, 5), momentOpen, lastClose),
            new(M15, Trend(minutes, newsMs, 15), momentOpen, lastClose),
            new(Session, Math.Sign(momentOpen - minutes[0].Open), momentOpen, lastClose),
        };

        // «Разгон»: только если есть бары за 120 минут до новости.
        int twoHoursEarlier = IndexAtOrAfter(minutes, newsMs - 120 * Minute);
        // Requires a bar strictly between two hours before and the news minute; otherwise this
        // signal is left out for the day.
        if (twoHoursEarlier >= 0 && twoHoursEarlier < atMoment)
            signals.Add(new(Run, Math.Sign(momentOpen - minutes[twoHoursEarlier].Open), momentOpen, lastClose));

        foreach (var (name, firstMinutes) in new[] { (First5, 5), (First15, 15) })
        {
            // The minute opening at newsMs + 4 or + 14 minutes closes exactly 5 or 15 minutes
            // after the moment.
            int b = IndexAtOrAfter(minutes, newsMs + (firstMinutes - 1) * Minute);
            // Минута должна быть именно по реальным часам: иначе выход после выходных выдаст
            // закрытие первой же сессии открытия и назовётся приростом после выхода.
            if (b < 0 || minutes[b].OpenTimeMs != newsMs + (firstMinutes - 1) * Minute) continue;
            int at = minutes[b].Close;
            signals.Add(new(name, Math.Sign(at - momentOpen), at, lastClose));
        }

        return new StudyDay(
            date,
            news?.Group,
            newsMs,
            (double)Math.Abs(lastClose - open) / (dayHigh - dayLow),
            onwardHigh > onwardLow
                ? (double)Math.Abs(lastClose - momentOpen) / (onwardHigh - onwardLow)
                : 0,
            dayHigh - dayLow,
            signals);
    }

    /// <summary>Первый бар, открывающийся не раньше указанного момента.</summary>
    private static int IndexAtOrAfter(IReadOnlyList<Bar> minutes, long ms)
    {
        int lo = 0, hi = minutes.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (minutes[mid].OpenTimeMs < ms) lo = mid + 1; else hi = mid;
        }
        // Returns -1 when every bar opens before ms.
        return lo < minutes.Count ? lo : -1;
    }

    public static readonly string[] Signals =
    [
        M5, M15, Session, Run, First5, First15,
    ];
}
