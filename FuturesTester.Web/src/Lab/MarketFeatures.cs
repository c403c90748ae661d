using FuturesTester.Data.MotiveWave;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;

namespace FuturesTester.Web.Lab;

/// <summary>Признаки рыночной среды на минутной ленте: ATR, пропуски в свечах, уровни, профиль дня, крупные сделки.</summary>
public sealed class MarketFeatures(MinuteTape tape, BigTradeDays? bigTrades = null)
{
    /// <summary>Настройки построения уровней.</summary>
    public static readonly LevelOptions Levels = new(3, 3, 50, 30);

    /// <summary>ATR(14) M5 на баре, округлённый до трёх знаков.</summary>
    public double? AtrM5(int i) => Atr(LabTimeframe.M5, 5, i, tape.SegmentStart(i)) is { } atr ? Math.Round(atr, 3) : null;

    /// <summary>Тот же ATR(14) M5 без округления.</summary>
    public double? AtrM5Exact(int i) => Atr(LabTimeframe.M5, 5, i, tape.SegmentStart(i));

    /// <summary>Среда на баре: всё, что детектор видел к этому моменту — свечи, локации, дни.</summary>
    public LabMarketContext At(int i, LevelSnapshot snapshot)
    {
        var day = tape.DayAt(i);
        var dayStart = tape.LastAtOrBefore(day.Bars[0].OpenTimeMs);
        var segmentStart = tape.SegmentStart(i);
        var price = tape.RawBar(i).Close;
        var adjustment = tape.Adjustment(i);
        var atrM5 = Atr(LabTimeframe.M5, 5, i, segmentStart);
        var atrH1 = Atr(LabTimeframe.H1, 60, i, segmentStart);
        // ATR и пропуски в свечах считаем только внутри сегмента ленты.
        var (missM5, longestM5) = Missing(LabTimeframe.M5, 5, i, segmentStart);
        var (missH1, longestH1) = Missing(LabTimeframe.H1, 60, i, segmentStart);
        var now = tape.BaseAt(i);
        // The day aggregate starts no earlier than the segment, so a break inside the day cuts off
        // the earlier part.
        var dayBar = tape.Aggregate(Math.Max(dayStart, segmentStart), i, now.TimeMs);

        // Расстояние от цены до уровня в ATR(14) M5.
        double? InAtr(double rawTicks)
            => !double.IsNaN(rawTicks) && atrM5 is { } atr && atr > 0 ? Math.Round((rawTicks - price) / atr, 3) : null;

        // Изменение цены за последние minutes минут в ATR; null — если такой бар вне сегмента.
        double? PastInAtr(int minutes)
        {
            var past = tape.LastAtOrBefore(tape.TimeAt(i) - minutes * SessionCalendar.MinuteMs);
            // The move is taken from base closes and shifted onto the raw price so InAtr measures
            // the change itself; e.g. a 6-tick rise with ATR 4 gives 1.5.
            return past >= segmentStart ? InAtr(price + (now.Close - tape.BaseAt(past).Close)) : null;
        }

        // Значение линии медианы на баре: делится на два и сдвигается на поправку ленты.
        double LineAt(IndicatorLine line)
            => double.IsNaN(line.Values[i]) ? double.NaN : line.Values[i] / 2 + adjustment;

        // A flat or empty day range gives no position rather than dividing by zero.
        double? dayPosition = dayBar.High <= dayBar.Low
            ? null
            : Math.Round((double)(now.Close - dayBar.Low) / (dayBar.High - dayBar.Low), 3);
        // Until the snapshot is ready, no levels are used and both nearest-level fields come out
        // null.
        var levels = snapshot.IsReadyForTrading
            ? snapshot.Levels.Where(l => l.BreakStatus == LevelBreakStatus.Unbroken && !l.ExcludeFromTrading).ToArray()
            : Array.Empty<PriceLevel>();
        var resistance = levels.Where(l => l.PriceTicks > price).MinBy(l => l.PriceTicks);
        var support = levels.Where(l => l.PriceTicks < price).MaxBy(l => l.PriceTicks);
        var medians = tape.Indicators.Median(MedianMode.Globex);
        var vwap = tape.Indicators.Vwap(VwapAnchor.Cme).Values[i];
        var profile = tape.Profiles.Build(ProfileKind.Day, dayStart, i, finished: false);
        // The POC is the middle of its row, VAH the top edge of its row, VAL the bottom edge, all
        // shifted by the tape adjustment to match raw prices.
        var pocTicks = profile.FromTicks + (profile.PocRow + 0.5) * profile.BinTicks + adjustment;
        var vah = profile.FromTicks + (profile.VahRow + 1) * profile.BinTicks + adjustment;
        var val = profile.FromTicks + profile.ValRow * profile.BinTicks + adjustment;

        var newYork = FuturesTester.Data.Calendar.TradingCalendar.ToNewYork(tape.TimeAt(i));
        var minutesOfDay = newYork.Hour * 60 + newYork.Minute;
        // New York time: 18:00–03:00 is Asia, 03:00–09:30 Europe, the rest US.
        var session = minutesOfDay is >= 1080 or < 180 ? "asia" : minutesOfDay < 570 ? "europe" : "us";

        return new LabMarketContext(
            newYork.Hour, newYork.Minute, session, day.Date.DayOfWeek.ToString(),
            atrM5 is { } m5 ? Math.Round(m5, 3) : null, atrH1 is { } h1 ? Math.Round(h1, 3) : null,
            missM5, longestM5, missH1, longestH1,
            PastInAtr(15), PastInAtr(60),
            dayPosition,
            resistance is null ? null : InAtr(resistance.PriceTicks), resistance?.Period.ToString(),
            support is null ? null : InAtr(support.PriceTicks), support?.Period.ToString(),
            snapshot.IsReadyForTrading,
            InAtr(LineAt(medians[0])), InAtr(LineAt(medians[1])), InAtr(LineAt(medians[2])),
            InAtr(double.IsNaN(vwap) ? double.NaN : vwap + adjustment),
            InAtr(pocTicks),
            price > vah ? "above" : price < val ? "below" : "inside",
            BigTradesNear(i, day));
    }

    LabBigTradesNear? BigTradesNear(int i, ContractDay day)
    {
        var prints = bigTrades?.Day(day.Contract, day.Date);
        // With no big-trade source or no data for the day, the field is null rather than zero
        // counts.
        if (prints == null) return null;
        var barEnd = tape.TimeAt(i) + SessionCalendar.MinuteMs;
        // Window is the 15 minutes ending at the close of bar i; prints below the session's size
        // threshold are ignored.
        var from = barEnd - 15 * SessionCalendar.MinuteMs;
        var settings = BigTradeSettings.Default;
        var bounds = settings.Bounds(day.Date);
        int buys = 0, sells = 0;
        long buyAmount = 0, sellAmount = 0;
        foreach (var p in prints)
        {
            // Только закрытые к моменту бара: будущим принтом сигнал не объяснить.
            if (p.TimeMs < from || p.TimeMs >= barEnd || p.Volume < settings.Threshold(BigTradeSettings.SessionOf(p.TimeMs, bounds))) continue;
            if (p.Side == Aggressor.Buy) { buys++; buyAmount += p.Volume; }
            else { sells++; sellAmount += p.Volume; }
        }
        return new LabBigTradesNear(buys, sells, buyAmount, sellAmount);
    }

    /// <summary>
    /// Индекс последней свечи таймфрейма, закрытой к концу бара i и начавшейся внутри сегмента; −1 — такой нет.
    /// </summary>
    int LastClosed(IReadOnlyList<TapePeriod> periods, int minutes, int i, int segmentStart)
    {
        var k = LabSession.LastPeriodStartingAtOrBefore(periods, i);
        // A candle counts as closed only if it ends by the end of minute bar i: with M5, a candle
        // starting at 10:00 is closed at the 10:04 bar (ends 10:05), not at 10:03.
        if (periods[k].TimeMs + minutes * SessionCalendar.MinuteMs > tape.TimeAt(i) + SessionCalendar.MinuteMs) k--;
        return k >= 0 && periods[k].StartIndex >= segmentStart ? k : -1;
    }

    /// <summary>
    /// Сколько минут без данных и самый длинный такой разрыв подряд в последних четырнадцати закрытых свечах,
    /// только в часы торговой сессии и внутри сегмента.
    /// </summary>
    (int Missing, int Longest) Missing(LabTimeframe tf, int minutes, int i, int segmentStart)
    {
        var periods = tape.Periods(tf);
        var k = LastClosed(periods, minutes, i, segmentStart);
        if (k < 0) return (0, 0);
        var missing = 0;
        var longest = 0;
        var run = 0;
        // The window covers at most 14 closed candles, k−13 through k, fewer near the start of the
        // tape.
        for (var p = Math.Max(0, k - 13); p <= k; p++)
        {
            if (periods[p].StartIndex < segmentStart) continue;
            var session = tape.DayAt(periods[p].StartIndex).Session;
            for (long t = periods[p].TimeMs; t < periods[p].TimeMs + minutes * SessionCalendar.MinuteMs; t += SessionCalendar.MinuteMs)
            {
                // Часы закрытого биржевого дня: ни свечей, ни дыры.
                if (!SessionCalendar.Contains(session, t)) { run = 0; continue; }
                var at = tape.LastAtOrBefore(t);
                // A minute counts as present only if a bar starts at exactly that minute; the run
                // of consecutive gaps resets on any present or out-of-session minute.
                if (at >= 0 && tape.TimeAt(at) == t) { run = 0; continue; }
                missing++;
                longest = Math.Max(longest, ++run);
            }
        }
        return (missing, longest);
    }

    /// <summary>
    /// ATR(14) по сглаживанию Уайлдера: первые 14 свечей — простое среднее True Range, дальше (ATR·13 + TR)/14.
    /// Берём не больше 200 последних закрытых свечей внутри сегмента; null — закрытой свечи нет.
    /// </summary>
    double? Atr(LabTimeframe tf, int minutes, int i, int segmentStart)
    {
        var periods = tape.Periods(tf);
        var last = LastClosed(periods, minutes, i, segmentStart);
        if (last < 0) return null;
        var from = last;
        while (from > 0 && last - from < 199 && periods[from - 1].StartIndex >= segmentStart) from--;

        var atr = 0d;
        for (var k = from; k <= last; k++)
        {
            var bar = periods[k].Bar;
            // Первая свеча серии — просто High − Low, без предыдущего закрытия.
            var trueRange = k == from ? bar.High - bar.Low
                : Math.Max(bar.High - bar.Low, Math.Max(Math.Abs(bar.High - periods[k - 1].Bar.Close), Math.Abs(bar.Low - periods[k - 1].Bar.Close)));
            var n = k - from + 1;
            // For the first 14 candles this is a running simple mean (e.g. ATR 4, TR 10, n=3 → 6);
            // after that it is Wilder smoothing, e.g. (6·13 + 20)/14 = 7.
            atr = n <= 14 ? atr + (trueRange - atr) / n : (atr * 13 + trueRange) / 14;
        }
        return atr;
    }
}
