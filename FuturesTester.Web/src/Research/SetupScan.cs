using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>
/// Просмотр ленты по местам: один проход по минутам, уровни копятся бар за баром (в месте видно только
/// то, что было известно к закрытию его минуты), у каждой минуты окна — рынок, уровни и R рыночной
/// покупки и продажи на следующей минуте. Ничего не пишет.
/// </summary>
public static class SetupScan
{
    /// <summary>
    /// Минута входит в окно: её время по Нью-Йорку, считая минуты с 18:00, лежит в
    /// [<paramref name="from"/>, <paramref name="to"/>). Окно может переходить через полночь.
    /// </summary>
    public static bool IsPlace(long timeMs, TimeOnly from, TimeOnly to)
    {
        var slot = Since18(TimeOnly.FromDateTime(TradingCalendar.ToNewYork(timeMs)));
        return slot >= Since18(from) && slot < Since18(to);
    }

    /// <summary>Места окна по всей ленте с одним выходом, без списка уровней.</summary>
    public static List<ScanPlace> Run(MinuteTape tape, ContinuousSeries series, SessionCalendar calendar, Instrument instrument,
        BigTradeDays bigTrades, TimeOnly from, TimeOnly to, SetupExit exit, ISet<int> own,
        decimal commissionPerSide, int slippageTicks) =>
        Run(tape, series, calendar, instrument, bigTrades, from, to, [exit], own, DateOnly.MaxValue,
            commissionPerSide, slippageTicks, false);

    /// <summary>
    /// Места: каждая минута торговых дней по <paramref name="through"/> включительно, лежащая в окне, и
    /// каждая минута из <paramref name="own"/> (свои сигналы трейдера), в порядке ленты.
    /// R покупки и продажи считаются для каждого выхода и его множителей стопа;
    /// <paramref name="levels"/> — заполнить <see cref="ScanPlace.Levels"/>.
    /// </summary>
    public static List<ScanPlace> Run(MinuteTape tape, ContinuousSeries series, SessionCalendar calendar, Instrument instrument,
        BigTradeDays bigTrades, TimeOnly from, TimeOnly to, IReadOnlyList<SetupExit> exits, ISet<int>? own, DateOnly through,
        decimal commissionPerSide, int slippageTicks, bool levels)
    {
        var features = new MarketFeatures(tape, bigTrades);
        var service = new LevelsService(calendar);
        var places = new List<ScanPlace>();
        for (var i = 0; i < tape.Count; i++)
        {
            var day = tape.DayAt(i);
            // Days are in tape order, so the first day past the limit ends the pass.
            if (day.Date > through) break;
            var bar = tape.RawBar(i);
            service.AddClosedBar(bar, day.Session, day.Segment, day.AccumulatedAdjustmentTicks);
            if (!IsPlace(bar.OpenTimeMs, from, to) && own?.Contains(i) != true) continue;

            var snapshot = service.Snapshot(MarketFeatures.Levels);
            var market = features.At(i, snapshot);
            var first = tape.LastAtOrBefore(day.Bars[0].OpenTimeMs);
            var cutoff = RegimeService.CutoffMs(day);
            List<double> buy = [], sell = [];
            var unknown = false;
            foreach (var exit in exits)
            {
                var (b, bEntered, bOpen) = Trace(day.Bars, day.Session, i - first, cutoff, 1, market.AtrM5, exit, instrument, commissionPerSide, slippageTicks);
                var (s, sEntered, sOpen) = Trace(day.Bars, day.Session, i - first, cutoff, -1, market.AtrM5, exit, instrument, commissionPerSide, slippageTicks);
                buy.AddRange(b);
                sell.AddRange(s);
                unknown |= bOpen || sOpen;
            }
            places.Add(new ScanPlace(i, day.Date, bar.OpenTimeMs, market, bar.Close)
            {
                Unknown = unknown,
                BuyR = [.. buy],
                SellR = [.. sell],
                Levels = levels ? LevelsOf(snapshot, bar.Close, market.AtrM5) : null,
            });
        }
        return places;
    }

    /// <summary>
    /// Чистый R сделки после комиссий: результат в деньгах на риск (стоп с проскальзыванием) плюс комиссии,
    /// так что чистый выход по стопу даёт ровно −1R.
    /// </summary>
    public static double RAfter(int exitTicks, int entryTicks, int side, int riskTicks, Instrument instrument,
        decimal commissionPerSide, int slippageTicks)
    {
        var tickValue = (double)instrument.TickValue;
        var fees = 2 * (double)commissionPerSide;
        return ((exitTicks - entryTicks) * side * tickValue - fees) / ((riskTicks + slippageTicks) * tickValue + fees);
    }

    /// <summary>
    /// Рыночный вход в сторону <paramref name="side"/> на открытии минуты после места <paramref name="placed"/>
    /// (номер бара в дне): R для каждого множителя стопа выхода (NaN — не решён) и то, что вход упёрся в
    /// ограничение — следующая минута за отсечкой или её нет, нет ATR, или исход не решился.
    /// </summary>
    public static (double[] Outcome, bool Blocked) Outcomes(IReadOnlyList<Bar> day, TradingSession session, int placed, long cutoffMs,
        int side, double? atr, SetupExit exit, Instrument instrument, decimal commissionPerSide, int slippageTicks)
    {
        var (outcome, entered, open) = Trace(day, session, placed, cutoffMs, side, atr, exit, instrument, commissionPerSide, slippageTicks);
        return (outcome, !entered || open);
    }

    /// <summary>
    /// Ведёт рыночную сделку по минутам дня: стоп — StopAtr × множитель ATR от входа, цель — TargetR
    /// несжатых стопов (нет цели при TargetR 0), выход по открытию на отсечке. Стоп проверяется раньше цели,
    /// бар входа цель не берёт. Больше трёх пропущенных минут сессии подряд или конец баров с открытой
    /// сделкой — исход не решён (<c>Open</c>).
    /// </summary>
    private static (double[] Outcome, bool Entered, bool Open) Trace(IReadOnlyList<Bar> day, TradingSession session, int placed,
        long cutoffMs, int side, double? atr, SetupExit exit, Instrument instrument, decimal commissionPerSide, int slippageTicks)
    {
        var widths = exit.StopScales.Count;
        var outcome = new double[widths];
        Array.Fill(outcome, double.NaN);
        var next = day[placed].OpenTimeMs + SessionCalendar.MinuteMs;
        if (atr is not { } a || a <= 0 || next >= cutoffMs) return (outcome, false, false);
        // The entry minute must be the one right after the place; without it the outcome is unknown.
        if (placed + 1 >= day.Count || day[placed + 1].OpenTimeMs != next) return (outcome, false, true);

        var entry = day[placed + 1].Open + side * slippageTicks;
        // Every width shares one target, set off the unscaled stop: StopAtr 1.5 and ATR 8 give a
        // 12-tick stop, and TargetR 2 puts the target 24 ticks from the entry.
        var stop0 = Math.Max(1, (int)Math.Round(exit.StopAtr * a));
        int? target = exit.TargetR > 0 ? entry + side * Math.Max(1, (int)Math.Round(exit.TargetR * stop0)) : null;
        var risk = new int[widths];
        var stops = new int[widths];
        var exits = new int?[widths];
        for (var w = 0; w < widths; w++)
        {
            risk[w] = Math.Max(1, (int)Math.Round(exit.StopAtr * exit.StopScales[w] * a));
            stops[w] = entry - side * risk[w];
        }
        var open = widths;
        var scan = next;
        for (var b = placed + 1; b < day.Count && open > 0; b++)
        {
            var bar = day[b];
            var gap = 0;
            for (var t = scan; t < bar.OpenTimeMs && t < cutoffMs; t += SessionCalendar.MinuteMs)
                if (SessionCalendar.Contains(session, t) && ++gap > 3) return (outcome, true, true);
            scan = bar.OpenTimeMs + SessionCalendar.MinuteMs;
            for (var w = 0; w < widths; w++)
            {
                if (exits[w] is not null) continue;
                int? price = null;
                if (bar.OpenTimeMs >= cutoffMs) price = bar.Open - side * slippageTicks;
                else if (side > 0 ? bar.Low <= stops[w] : bar.High >= stops[w])
                    price = (side > 0 ? Math.Min(bar.Open, stops[w]) : Math.Max(bar.Open, stops[w])) - side * slippageTicks;
                else if (b > placed + 1 && target is { } goal && (side > 0 ? bar.High > goal : bar.Low < goal)) price = goal;
                if (price is null) continue;
                exits[w] = price;
                open--;
            }
        }
        if (open > 0) return (outcome, true, true);
        for (var w = 0; w < widths; w++)
            outcome[w] = RAfter(exits[w]!.Value, entry, side, risk[w], instrument, commissionPerSide, slippageTicks);
        return (outcome, true, false);
    }

    /// <summary>Непробитые торгуемые уровни снимка — смещение от цены в ATR(M5) и период, ближние первыми;
    /// пока снимок не готов или нет ATR — пусто.</summary>
    private static ScanLevels LevelsOf(LevelSnapshot snapshot, int price, double? atr)
    {
        if (!snapshot.IsReadyForTrading || atr is not { } a || a <= 0) return new ScanLevels([], []);
        var levels = snapshot.Levels
            .Where(l => l.BreakStatus == LevelBreakStatus.Unbroken && !l.ExcludeFromTrading)
            .Select(l => (Offset: Math.Round((l.PriceTicks - price) / a, 3), Period: l.Period.ToString()))
            .OrderBy(x => Math.Abs(x.Offset))
            .ToArray();
        return new ScanLevels([.. levels.Select(x => x.Offset)], [.. levels.Select(x => x.Period)]);
    }

    /// <summary>Минуты после 18:00, в 0..1439: 09:30 — 930, 17:30 — 1410.</summary>
    private static int Since18(TimeOnly t) => ((t.Hour * 60 + t.Minute - 18 * 60) % 1440 + 1440) % 1440;
}
