/*
 * Measures how minute futures prices move after macroeconomic releases and turns each release into
 * trial trades for a fixed set of hypotheses. Standardize scales each release's forecast miss by
 * earlier releases of the same group. Event reads prices around the publication time from minute
 * bars sorted by open time, using the binary search Last and the Atr5 range. GoodSigns finds for
 * each group which surprise sign lifts the price, and Trades, AgainstSurprise and FirstMinute use
 * that sign to set trade directions. Ticks scores a trade against the prices stored in the event.
 */
using System.Linq;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Statistics.News;

namespace FuturesTester.Statistics.Research;

/// <summary>Реакция минутных цен на макроэкономические сюрпризы и проверка заранее заданных гипотез.</summary>
public static class NewsSurpriseStudy
{
    /// <summary>Метка выхода по закрытию сессии.</summary>
    public const int CloseMark = int.MaxValue;

    /// <summary>
    /// Milliseconds in one minute, matching the millisecond bar open times.
    /// </summary>
    private const long Minute = 60_000;

    /// <summary>
    /// These strings are both the reported hypothesis names and the patterns matched in Trades, so
    /// a new hypothesis needs a case there or it falls to direction 0.
    /// </summary>
    public const string Continue5 = "H1. Реакция первых 5 мин продолжается";
    public const string Continue15 = "H1б. Реакция первых 15 мин продолжается";
    public const string Drift = "H2. Дрейф в сторону сюрприза";
    public const string InLineFade = "H3. Сильная реакция на «в линию» откатывается";
    public const string Disagree = "H4. Рынок против данных: побеждает цена";
    public const string BigSurprise = "H5. Крупный сюрприз: реакция продолжается";

    /// <summary>Минуты после публикации, для которых берутся цены.</summary>
    public static readonly int[] Marks = { 1, 5, 15, 30, 60 };

    /// <summary>Гипотезы: название, минута входа и минуты выхода.</summary>
    public static readonly (string Name, int Entry, int[] Exits)[] Hypotheses =
    {
        (Continue5, 5, new[] { 15, 30, 60, CloseMark }),
        (Continue15, 15, new[] { 30, 60, CloseMark }),
        (Drift, 5, new[] { 15, 30, 60, CloseMark }),
        (InLineFade, 5, new[] { 15, 30, 60, CloseMark }),
        (Disagree, 5, new[] { 15, 30, 60, CloseMark }),
        (BigSurprise, 5, new[] { 15, 30, 60, CloseMark }),
    };

    /// <summary>Число проверок по всем гипотезам.</summary>
    public static int TestCount => Hypotheses.Sum(h => h.Exits.Length);

    /// <summary>Стандартизованный сюрприз: делится на среднеквадратичный сюрприз предыдущих публикаций той же группы.</summary>
    public static double?[] Standardize(IReadOnlyList<(string Group, long OpenTimeMs, double Z)> surprises, int minPrior = 8)
    {
        // Releases in a group are walked in time order, and each one's Z is divided by the root
        // mean square of the Z values before it. With minPrior 8, the ninth release (k = 8) after
        // eight values of Z = 2 divides by sqrt(32 / 8) = 2, so Z = 3 becomes 1.5.
        var standardized = new double?[surprises.Count];
        foreach (var g in Enumerable.Range(0, surprises.Count).GroupBy(i => surprises[i].Group))
        {
            int[] order = g.OrderBy(i => surprises[i].OpenTimeMs).ToArray();
            double prior = 0;
            for (int k = 0; k < order.Length; k++)
            {
                int i = order[k];
                if (k >= minPrior && prior > 0) standardized[i] = surprises[i].Z / Math.Sqrt(prior / k);
                // The square is added only after the check, so a release never enters its own
                // scale; releases with fewer than minPrior predecessors stay null.
                prior += surprises[i].Z * surprises[i].Z;
            }
        }
        return standardized;
    }

    /// <summary>Событие публикации: цена до публикации, цены на отметках, закрытие сессии и ATR 5-минутных свечей.</summary>
    public static SurpriseEvent? Event(DateOnly date, IReadOnlyList<Bar> minutes, NewsMoment moment, NewsEvent main, double? z)
    {
        if (main.Actual is not double actual || main.Forecast is not double forecast) return null;
        long published = moment.TimeMs;
        // The price before is the close of the bar opening one minute before publication or
        // earlier, and that bar must have opened within five minutes of publication.
        int before = Last(minutes, published - Minute);
        if (before < 0 || minutes[before].OpenTimeMs < published - 5 * Minute) return null;
        var prices = new Dictionary<int, int>();
        foreach (int mark in Marks)
        {
            // Mark m takes the bar opening at published + (m − 1) minutes or earlier, which is the
            // bar closing at minute m; for a 10:00 release, mark 5 reads the 10:04 bar. A bar
            // opened before publication gives no price.
            int i = Last(minutes, published + (mark - 1) * Minute);
            if (i >= 0 && minutes[i].OpenTimeMs >= published) prices[mark] = minutes[i].Close;
        }
        // Without the 5-minute price no hypothesis can enter, so the event is dropped.
        if (!prices.ContainsKey(5)) return null;
        // Session close is 16:00 New York time on the release date, and its price is kept only if
        // the last bar before it opened at least an hour after publication.
        long close = TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(16, 0)));
        int last = Last(minutes, close - Minute);
        int? afterClose = last < 0 || minutes[last].OpenTimeMs < published + 3_600_000 ? null : minutes[last].Close;
        double atr = Atr5(minutes, published);
        // Atr5 returns zero when fewer than 15 complete five-minute bars exist, which drops the
        // event here.
        if (atr <= 0) return null;
        return new SurpriseEvent(date, published, moment.Group, main.Title, actual, forecast,
            Math.Round(actual - forecast, 6), z, atr, minutes[before].Close, prices, afterClose);
    }

    /// <summary>Сделки одного события по всем гипотезам.</summary>
    public static IEnumerable<SurpriseTrade> Trades(SurpriseEvent e, int goodSign)
    {
        int reaction = Math.Sign(e.Reaction ?? 0);
        // Price direction the surprise should cause, given the group's good sign; it is 0 when
        // that sign is 0 or the surprise is zero.
        int implied = Math.Sign(e.Surprise) * goodSign;
        foreach ((string h, int entry, int[] exits) in Hypotheses)
        {
            int dir = h switch
            {
                Continue5 => reaction,
                Continue15 => e.Price(15) is { } p ? Math.Sign(p - e.Before) : 0,
                Drift => implied,
                InLineFade => e.InLine && Math.Abs(e.Reaction ?? 0) >= e.AtrTicks ? -reaction : 0,
                Disagree => implied != 0 && reaction != 0 && reaction != implied ? reaction : 0,
                BigSurprise => e.Z is { } z && Math.Abs(z) >= 1.0 ? reaction : 0,
                _ => 0
            };
            // Trades with direction 0 are still yielded and Ticks turns them into null, so each
            // event gives TestCount trades: 4 + 3 + 4 + 4 + 4 + 4 = 23.
            foreach (int x in exits)
                yield return new SurpriseTrade(h, dir, entry, x);
        }
    }

    /// <summary>Сделка против сюрприза с 5-й минуты до закрытия.</summary>
    public static SurpriseTrade AgainstSurprise(SurpriseEvent e, int goodSign) =>
        new SurpriseTrade("Против сюрприза до закрытия (D-081)", -Math.Sign(e.Surprise) * goodSign, 5, CloseMark);

    /// <summary>Реакция первой минуты, удерживаемая до пятой.</summary>
    public static SurpriseTrade FirstMinute(SurpriseEvent e)
    {
        const string Name = "Реакция 1-й минуты продолжается до 5-й (D-082)";
        // No 1-minute price gives direction 0, which Ticks scores as null.
        int dir = e.Price(1) is { } p ? Math.Sign(p - e.Before) : 0;
        return new SurpriseTrade(Name, dir, 1, 5);
    }

    /// <summary>Результат сделки в тиках; null, если сделки нет или нет цены входа или выхода.</summary>
    public static int? Ticks(SurpriseEvent e, SurpriseTrade t) =>
        t.Direction != 0 && e.Price(t.Entry) is { } entry && e.Price(t.Exit) is { } exit
            ? t.Direction * (exit - entry)
            : null;

    /// <summary>Знак «хорошего» сюрприза по группе: среднее направление реакции относительно сюрприза.</summary>
    public static Dictionary<string, int> GoodSigns(IEnumerable<SurpriseEvent> events, int min = 10) =>
        events.Where(e => e.Reaction is not null)
            .GroupBy(e => e.Group)
            .ToDictionary(g => g.Key, g => g.Count() >= min
                ? Math.Sign(g.Average(e => Math.Sign(e.Surprise) * e.Reaction!.Value / e.AtrTicks))
                : 0);

    /// <summary>
    /// Binary search for the last bar whose open time is at or before the bound, or −1 if none is;
    /// bars must be sorted by open time. With opens 0, 60000 and 120000 and bound 90000, lo ends at
    /// 2 and the result is 1.
    /// </summary>
    internal static int Last(IReadOnlyList<Bar> minutes, long atOrBeforeMs)
    {
        int lo = 0, hi = minutes.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (minutes[mid].OpenTimeMs <= atOrBeforeMs) lo = mid + 1;
            else hi = mid;
        }
        return lo - 1;
    }

    internal static double Atr5(IReadOnlyList<Bar> minutes, long beforeMs)
    {
        var bars = new List<(int High, int Low, int Close)>();
        long current = long.MinValue;
        foreach (Bar bar in minutes)
        {
            // Buckets align to multiples of five minutes since the epoch, and the loop stops at
            // the first bucket ending after beforeMs, so only complete buckets before publication
            // count.
            long start = bar.OpenTimeMs / (5 * Minute) * (5 * Minute);
            if (start + 5 * Minute > beforeMs) break;
            if (start != current)
            {
                bars.Add((bar.High, bar.Low, bar.Close));
                current = start;
            }
            else bars[^1] = (Math.Max(bars[^1].High, bar.High), Math.Min(bars[^1].Low, bar.Low), bar.Close);
        }
        // Fifteen buckets give 14 true ranges, each using the previous bucket's close; with 20
        // buckets, buckets 6 to 19 are averaged against the closes of 5 to 18.
        if (bars.Count < 15) return 0;
        return Enumerable.Range(bars.Count - 14, 14)
            .Average(i => Math.Max(bars[i].High, bars[i - 1].Close) - Math.Min(bars[i].Low, bars[i - 1].Close));
    }
}
