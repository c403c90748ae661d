/*
 * Validates stored one-minute bars and returns readable problem messages, where an empty list
 * means the check passed. It checks that a period holds every minute exactly once, that monthly
 * bars agree with daily ones, and that bars agree with the raw or aggregated trades behind them.
 * The aggregated-trade check works out the single volume carry across each minute boundary. It
 * takes a MidnightTail from the previous day and returns a new one, so consecutive days must be
 * checked in order, each call receiving the tail of the one before. Gaps counts missing trade ids
 * across ordered id ranges.
 */
namespace FuturesTester.Data.Crypto;

public static class CryptoChecks
{
    public const long MinuteMs = 60_000;
    public const long DayMs = 86_400_000;
    /// <summary>
    /// A minute's last aggregated trade may leave part of its volume to the next minute only if it
    /// lies within this many milliseconds of the minute's end.
    /// </summary>
    public const long AggWindowMs = 100;

    /// <summary>
    /// Messages list at most this many minutes or ranges, then end with an ellipsis.
    /// </summary>
    private const int MaxListed = 5;

    /// <summary>
    /// The minutes that are not there.
    /// </summary>
    public static List<string> Completeness(IReadOnlyList<CryptoBar> bars, long fromMs, long toMs)
    {
        // Both ends must be whole minutes and the period non-empty, otherwise this throws. The
        // bars are walked once in list order, with expected holding the next minute due; they are
        // not sorted, so a bar that comes late counts as repeated and does not fill an earlier
        // gap.
        if (fromMs % MinuteMs != 0 || toMs % MinuteMs != 0 || toMs <= fromMs)
        {
            throw new ArgumentException("not whole minutes");
        }

        List<string> errors = [];
        List<(long From, long To)> missing = [];
        long expected = fromMs;
        int outside = 0, repeated = 0;
        foreach (CryptoBar bar in bars)
        {
            long t = bar.OpenTimeMs;
            // A bar outside [fromMs, toMs) or off a minute boundary is counted and skipped, and
            // expected does not move.
            if (t < fromMs || t >= toMs || t % MinuteMs != 0)
            {
                outside++;
                continue;
            }

            // An earlier time than expected means a duplicate or a step backwards.
            if (t < expected)
            {
                repeated++;
                continue;
            }

            // Example: fromMs 0 and bars at 0 and 3 min; after the first bar expected is 1 min, so
            // the bar at 3 min records the half-open gap (1 min, 3 min), which is 2 missing
            // minutes.
            if (t > expected)
            {
                missing.Add((expected, t));
            }

            expected = t + MinuteMs;
        }

        // This records the tail gap; with no bars at all, the whole period becomes one gap.
        if (expected < toMs)
        {
            missing.Add((expected, toMs));
        }

        if (outside > 0)
        {
            errors.Add($"минуток вне периода или не на целой минуте: {outside}");
        }

        if (repeated > 0)
        {
            errors.Add($"минутки повторяются или идут назад: {repeated}");
        }

        if (missing.Count > 0)
        {
            // Gaps are half-open, so each one holds (To − From) / MinuteMs minutes.
            long absent = missing.Sum(m => (m.To - m.From) / MinuteMs);
            errors.Add($"нет {absent} мин. в {missing.Count} местах: " + string.Join(", ", missing.Take(MaxListed).Select(m => $"{Utc(m.From)}–{Utc(m.To)}"))
                + (missing.Count > MaxListed ? ", …" : ""));
        }

        return errors;
    }

    /// <summary>
    /// The bars of the month agree with its days.
    /// </summary>
    public static List<string> MonthEqualsDays(IReadOnlyList<CryptoBar> month, IReadOnlyList<CryptoBar> days)
    {
        // Indexes the month by open time; on a duplicate time the first bar is kept and later ones
        // are only counted.
        Dictionary<long, CryptoBar> byTime = new(month.Count);
        int repeated = 0;
        foreach (CryptoBar bar in month)
        {
            if (!byTime.TryAdd(bar.OpenTimeMs, bar))
            {
                repeated++;
            }
        }

        // These are the UTC day numbers covered by the day files; month bars on any other day are
        // never reported as extra.
        HashSet<long> dayKeys = [.. days.Select(b => b.OpenTimeMs / DayMs)];
        HashSet<long> seen = [];
        List<long> differ = [], absent = [];
        foreach (CryptoBar day in days)
        {
            // seen collects every minute that appears in the day files, for the extra-minute check
            // below.
            seen.Add(day.OpenTimeMs);
            if (!byTime.TryGetValue(day.OpenTimeMs, out CryptoBar fromMonth))
            {
                absent.Add(day.OpenTimeMs);
            }
            else if (fromMonth != day)
            {
                // The month bar is compared with the day bar as a whole using !=.
                differ.Add(day.OpenTimeMs);
            }
        }

        // Month minutes that fall on a supplied day but are absent from its file.
        List<long> extra = month.Where(m => dayKeys.Contains(m.OpenTimeMs / DayMs) && !seen.Contains(m.OpenTimeMs))
            .Select(m => m.OpenTimeMs).ToList();

        List<string> errors = [];
        if (repeated > 0)
        {
            errors.Add($"в месяце минуты повторяются: {repeated}");
        }

        if (differ.Count > 0)
        {
            errors.Add($"месяц и дни расходятся в {differ.Count} мин.: " + List(differ));
        }

        if (absent.Count > 0)
        {
            errors.Add($"в месяце нет {absent.Count} мин. дневных файлов: " + List(absent));
        }

        if (extra.Count > 0)
        {
            errors.Add($"в месяце {extra.Count} мин., которых нет в дневных файлах: " + List(extra));
        }

        return errors;
    }

    /// <summary>
    /// Every trade falls into its minute and adds to the counters it already holds.
    /// </summary>
    public static List<string> RawTradesMatchMinutes(IReadOnlyList<CryptoBar> bars, IEnumerable<CryptoTrade> trades)
    {
        // bad maps a field label to the minutes that fail it, and each label yields one message.
        Dictionary<string, List<long>> bad = [];
        HashSet<long> known = [];
        Dictionary<long, CryptoBar> byMinute = [];
        int unordered = 0;
        long before = long.MinValue;
        foreach (CryptoTrade t in trades)
        {
            // Out-of-order trades are counted but still folded in, so Close is the last trade in
            // enumeration order.
            if (t.TimeMs < before)
            {
                unordered++;
            }

            before = t.TimeMs;
            // Mod floors negative times too, so −1 ms falls in the minute starting at −60000.
            long minute = t.TimeMs - Mod(t.TimeMs, MinuteMs);
            // A trade adds to taker buy volume only when the buyer is not the maker.
            long taker = t.BuyerIsMaker ? 0 : t.Qty;
            // The first trade of a minute opens its bar and later trades extend it; the checked
            // sums throw OverflowException on overflow.
            byMinute[minute] = byMinute.TryGetValue(minute, out CryptoBar made)
                ? made with
                {
                    High = Math.Max(made.High, t.Price),
                    Low = Math.Min(made.Low, t.Price),
                    Close = t.Price,
                    Volume = checked(made.Volume + t.Qty),
                    TakerBuyVolume = checked(made.TakerBuyVolume + taker),
                    Trades = made.Trades + 1,
                }
                : new CryptoBar(minute, t.Price, t.Price, t.Price, t.Price, t.Qty, taker, 1);
        }

        void Bad(string field, long minute)
        {
            if (!bad.TryGetValue(field, out List<long>? list))
            {
                bad[field] = list = [];
            }

            list.Add(minute);
        }

        for (int i = 0; i < bars.Count; i++)
        {
            CryptoBar b = bars[i];
            known.Add(b.OpenTimeMs);
            // A bar with no trades must have zero volume and stay flat at the previous close.
            if (!byMinute.TryGetValue(b.OpenTimeMs, out CryptoBar made))
            {
                if (b.Volume != 0)
                {
                    Bad("минута с объёмом без сделок", b.OpenTimeMs);
                }
                else if (!QuietAtLastPrice(bars, i))
                {
                    Bad("минута без сделок не по прошлой цене", b.OpenTimeMs);
                }

                continue;
            }

            if (made.Open != b.Open)
            {
                Bad("открытие", b.OpenTimeMs);
            }

            if (made.High != b.High)
            {
                Bad("максимум", b.OpenTimeMs);
            }

            if (made.Low != b.Low)
            {
                Bad("минимум", b.OpenTimeMs);
            }

            if (made.Close != b.Close)
            {
                Bad("закрытие", b.OpenTimeMs);
            }

            if (made.Volume != b.Volume)
            {
                Bad("объём", b.OpenTimeMs);
            }

            if (made.Trades != b.Trades)
            {
                Bad("число сделок", b.OpenTimeMs);
            }

            if (made.TakerBuyVolume != b.TakerBuyVolume)
            {
                Bad("объём покупок", b.OpenTimeMs);
            }
        }

        // Minutes that have trades but no bar, in time order.
        foreach (long minute in byMinute.Keys.Where(m => !known.Contains(m)).Order())
        {
            Bad("", minute);
        }

        List<string> errors = [.. bad.Select(kv => $"сделки против минуток — {kv.Key}: {kv.Value.Count} мин.: {List(kv.Value)}")];
        if (unordered > 0)
        {
            // The ordering problem always comes first.
            errors.Insert(0, $"сделки идут назад во времени: {unordered}");
        }

        return errors;
    }

    /// <summary>
    /// The aggregated trades of a day against its minutes. The last trade of a minute that ends within
    /// <see cref="AggWindowMs"/> of the minute's end may leave part of its volume to the next minute; the part
    /// carried over midnight comes from the previous day's tail and must come out as a single number.
    /// </summary>
    public static AggDayCheck AggTradesMatchMinutes(DateOnly day, IReadOnlyList<CryptoBar> bars, IReadOnlyList<CryptoTrade> rows,
        MidnightTail before)
    {
        // The day starts at CryptoStore.DayStartMs and spans DayMs.
        long fromMs = CryptoStore.DayStartMs(day);
        return AggTradesMatchMinutes(fromMs, fromMs + DayMs, bars, rows, before);
    }

    /// <summary>The same, for any period of whole minutes.</summary>
    public static AggDayCheck AggTradesMatchMinutes(long fromMs, long toMs, IReadOnlyList<CryptoBar> bars, IReadOnlyList<CryptoTrade> rows,
        MidnightTail before)
    {
        // An impossible tail throws before any work is done.
        Validate(before, fromMs);
        Dictionary<string, List<long>> bad = [];
        // Fail reports problems with zero carries and hands on the last in-period row as RowOnly,
        // so the next period can still bound its carry without an exact amount.
        AggDayCheck Fail(string[] p) => new([.. p], 0, 0, rows.Count > 0 && rows[^1].TimeMs < toMs ? MidnightTail.RowOnly(rows[^1]) : MidnightTail.Nothing);

        void Bad(string field, long minute)
        {
            if (!bad.TryGetValue(field, out List<long>? list))
            {
                bad[field] = list = [];
            }

            list.Add(minute);
        }

        // Complete bars are needed so that bars[m] is exactly minute m below.
        List<string> missing = Completeness(bars, fromMs, toMs);
        if (missing.Count > 0)
        {
            return Fail([.. missing.Select(p => "минутки дня: " + p)]);
        }

        // Bad rows return a Nothing tail, not Fail, since the rows themselves cannot be trusted.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].TimeMs < fromMs || rows[i].TimeMs >= toMs)
            {
                return new([$"строка сделок {Utc(rows[i].TimeMs)} не этого периода"], 0, 0, MidnightTail.Nothing);
            }

            if (i > 0 && rows[i].TimeMs < rows[i - 1].TimeMs)
            {
                return new([$"сделки идут назад во времени: {Utc(rows[i].TimeMs)}"], 0, 0, MidnightTail.Nothing);
            }

            if (rows[i].Qty <= 0)
            {
                return new([$"строка сделок {Utc(rows[i].TimeMs)} без объёма"], 0, 0, MidnightTail.Nothing);
            }
        }

        int minutes = (int)((toMs - fromMs) / MinuteMs);

        // the volume and the buys of the trades in each minute, and where those trades lie
        int[] firstOf = new int[minutes], lastOf = new int[minutes];
        long[] tradeQty = new long[minutes], buyQty = new long[minutes];
        Array.Fill(firstOf, -1);
        // This is a single pass over the time-sorted rows. For a minute with no trades, firstOf
        // stays −1 and lastOf points at the last earlier row, or is −1.
        for (int i = 0, m = 0; m < minutes; m++)
        {
            long next = fromMs + (m + 1) * MinuteMs;
            while (i < rows.Count && rows[i].TimeMs < next)
            {
                if (firstOf[m] < 0)
                {
                    firstOf[m] = i;
                }

                tradeQty[m] = checked(tradeQty[m] + rows[i].Qty);
                if (!rows[i].BuyerIsMaker)
                {
                    buyQty[m] = checked(buyQty[m] + rows[i].Qty);
                }

                i++;
            }

            lastOf[m] = i - 1;
        }

        // the running difference between trades and bars, and how much a minute's last trade may leave to the next
        long[] gap = new long[minutes], internalCap = new long[minutes];
        // shift is the carry into the period. The carry out of minute m is shift + gap[m] and must
        // lie in [0, internalCap[m]], so shift ≥ −gap[m] and shift ≤ internalCap[m] − gap[m].
        // lowest and leastCap intersect these bounds over all minutes.
        long lowest = 0, leastCap = long.MaxValue;
        long running = 0;
        for (int m = 0; m < minutes; m++)
        {
            running = checked(running + tradeQty[m] - bars[m].Volume);
            gap[m] = running;
            long next = fromMs + (m + 1) * MinuteMs;
            // A minute's last trade may pass on at most its quantity minus one unit, so at least
            // one unit stays in its own minute. A minute without trades, or whose last trade is
            // earlier than the window, passes nothing.
            bool settled = firstOf[m] >= 0 && rows[lastOf[m]].TimeMs >= next - AggWindowMs;
            internalCap[m] = settled ? rows[lastOf[m]].Qty - 1 : 0;
            lowest = Math.Max(lowest, -running);
            // Example: a minute with trades totalling 5, last trade qty 3 at 59,950 ms and bar
            // volume 4 gives gap 1 and cap 2, so shift lies in [0, 1].
            leastCap = Math.Min(leastCap, checked(internalCap[m] - running));
        }

        // The bounds cross even before the tail is considered.
        if (lowest > leastCap)
        {
            return Fail([VolumeBreak(bars, gap, internalCap)]);
        }

        (long wantLowest, long wantCap) = CarryAllowed(before, fromMs);
        // This intersects the period's own bounds with what the previous tail allows.
        if (Math.Max(lowest, wantLowest) > Math.Min(leastCap, wantCap))
        {
            return Fail([$"перенос через полночь не сходится: этот день требует {Range(lowest, leastCap)}, предыдущий даёт {Range(wantLowest, wantCap)}"]);
        }

        lowest = Math.Max(lowest, wantLowest);
        leastCap = Math.Min(leastCap, wantCap);

        // More than one shift still fits. Only a RowOnly tail inside the window gives a range,
        // since every other tail allows a single value.
        if (lowest < leastCap)
        {
            return Fail([$"перенос через полночь не определяется однозначно: от {Fixed8.Format(lowest)} до {Fixed8.Format(leastCap)}"]);
        }

        long shift = lowest;

        // barEnds[m] is the carry out of minute m and, by the bounds, lies in [0, internalCap[m]].
        // It can be positive only in a minute whose own last trade is in the window, so
        // rows[lastOf[m]] below is that minute's trade, and prev exists whenever carriedIn > 0.
        long[] barEnds = new long[minutes];
        for (int m = 0; m < minutes; m++)
        {
            barEnds[m] = shift + gap[m];
        }

        // and now every trade is fixed: each bar's counts must be its trades'
        bad = [];
        // The carried-in part counts as a buy only if the previous row was a taker buy.
        long prevBuyQty = before.LastRow is { BuyerIsMaker: false } && shift > 0 ? shift : 0;
        for (int m = 0; m < minutes; m++)
        {
            CryptoBar b = bars[m];
            long carriedIn = m == 0 ? shift : barEnds[m - 1];
            CryptoTrade? prev = m == 0 ? before.LastRow : lastOf[m - 1] < 0 ? null : rows[lastOf[m - 1]];
            // seen is the part of this minute's buy volume that leaves for the next minute.
            long seen = barEnds[m] > 0 && !rows[lastOf[m]].BuyerIsMaker ? barEnds[m] : 0;
            // Example: buys 5, carry out 2 from a last trade that is a buy, carried-in buy 1, so
            // the bar must show 5 − 2 + 1 = 4.
            if (checked(buyQty[m] - seen + prevBuyQty) != b.TakerBuyVolume)
            {
                Bad("объём покупок", b.OpenTimeMs);
            }

            prevBuyQty = seen;

            if (b.Volume == 0)
            {
                // a bar with no trades repeats the price before it
                if (!QuietAtLastPrice(bars, m))
                {
                    Bad("минута без сделок не по прошлой цене", b.OpenTimeMs);
                }

                continue;
            }

            // A carried-in part acts as a trade at the previous row's price in this minute, so it
            // seeds High and Low and sets Open.
            long high = carriedIn > 0 ? prev!.Value.Price : long.MinValue, low = carriedIn > 0 ? prev!.Value.Price : long.MaxValue;
            if (firstOf[m] >= 0)
            {
                for (int i = firstOf[m]; i <= lastOf[m]; i++)
                {
                    high = Math.Max(high, rows[i].Price);
                    low = Math.Min(low, rows[i].Price);
                }
            }

            if ((carriedIn > 0 ? prev!.Value.Price : rows[firstOf[m]].Price) != b.Open)
            {
                Bad("открытие", b.OpenTimeMs);
            }

            if (high != b.High)
            {
                Bad("максимум", b.OpenTimeMs);
            }

            if (low != b.Low)
            {
                Bad("минимум", b.OpenTimeMs);
            }

            // A minute with only carried-in volume closes at the carried trade's price.
            if ((firstOf[m] >= 0 ? rows[lastOf[m]].Price : prev!.Value.Price) != b.Close)
            {
                Bad("закрытие", b.OpenTimeMs);
            }
        }

        List<string> errors = [.. bad.Select(kv => $"склеенные сделки против минуток — {kv.Key}: {kv.Value.Count} мин.: {List(kv.Value)}")];
        // On success this returns the shift, the final carry and an Exact tail for the next
        // period; without rows the tail is Nothing.
        return errors.Count > 0 ? Fail([.. errors]) : new([], shift, barEnds[minutes - 1],
            rows.Count > 0 ? MidnightTail.Exact(rows[^1], barEnds[minutes - 1]) : MidnightTail.Nothing);
    }

    /// <summary>The carry into the period that the previous day's tail allows.</summary>
    private static (long Min, long Max) CarryAllowed(MidnightTail before, long fromMs)
    {
        // With no previous row nothing can be carried in.
        if (before.LastRow is not { } last)
        {
            return (0, 0);
        }

        if (before.CarryOut is { } carried)
        {
            return (carried, carried);
        }

        // With only the row known, it may pass 0 to qty − 1 units if it lies within the window
        // before fromMs, otherwise nothing.
        return last.TimeMs >= fromMs - AggWindowMs ? (0, last.Qty - 1) : (0, 0);
    }

    /// <summary>The tail of the previous day must be possible.</summary>
    private static void Validate(MidnightTail before, long fromMs)
    {
        // Without a row the carry must be exactly 0; a null carry also throws here.
        if (before.LastRow is not { } last)
        {
            if (before.CarryOut is not 0)
            {
                throw new ArgumentException("a carry without a row before");
            }

            return;
        }

        if (last.TimeMs >= fromMs || last.Qty <= 0)
        {
            throw new ArgumentException("the row before is not before the period");
        }

        // An exact carry must lie in [0, qty) and may be positive only within the window.
        if (before.CarryOut is { } carried && (carried is < 0 || carried >= last.Qty
                || (carried > 0 && last.TimeMs < fromMs - AggWindowMs)))
        {
            throw new ArgumentException("an impossible tail of the previous day");
        }
    }

    private static bool QuietAtLastPrice(IReadOnlyList<CryptoBar> bars, int i)
    {
        CryptoBar b = bars[i];
        // The first bar is compared with its own close, so only its flatness is checked.
        long prev = i > 0 ? bars[i - 1].Close : b.Close;
        return b.Open == prev && b.High == prev && b.Low == prev && b.Close == prev;
    }

    // the first minute where the bounds of the shift cross
    private static string VolumeBreak(IReadOnlyList<CryptoBar> bars, long[] cumulative, long[] caps)
    {
        // This repeats the bound accumulation. Caps are never negative, so a minute's own bounds
        // never cross, and a break is a new bound passing an earlier opposite one. The first case
        // means the bar needs more volume than the trades supply; the second means the trades
        // exceed the bars even with the largest carry.
        long lowest = 0, leastCap = long.MaxValue;
        for (int m = 0; m < cumulative.Length; m++)
        {
            long gap = -cumulative[m], upTo = caps[m] - cumulative[m];
            if (gap > leastCap)
            {
                return $"в минутке {Utc(bars[m].OpenTimeMs)} объём больше, чем в склеенных сделках, на {Fixed8.Format(gap - leastCap)} (сделок нет в архиве)";
            }

            if (upTo < lowest)
            {
                return $"в минутке {Utc(bars[m].OpenTimeMs)} объём меньше, чем в склеенных сделках, на {Fixed8.Format(lowest - upTo)} сверх правила 100 мс";
            }

            lowest = Math.Max(lowest, gap);
            leastCap = Math.Min(leastCap, upTo);
        }

        // This is reached only if called while the bounds still agree.
        throw new InvalidOperationException("no break found where the bounds disagree");
    }

    /// <summary>
    /// The gaps in the trade numbers between ranges given in order: how many breaks and how many numbers are missing.
    /// </summary>
    public static IdGaps Gaps(IEnumerable<(long From, long To)> ranges)
    {
        // Ranges are inclusive. Example: (1, 10) then (14, 20) gives 1 break and 3 missing ids
        // (11–13).
        int breaks = 0;
        long missing = 0;
        long? end = null;
        foreach ((long from, long to) in ranges) // the ranges, in order of id
        {
            if (to < from)
            {
                throw new ArgumentException($"a row of trades {from}–{to}");
            }

            if (end is { } covered && from != covered + 1)
            {
                // A range that overlaps or goes back throws instead of counting.
                if (from <= covered)
                {
                    throw new ArgumentException($"trade numbers go back: {from} after {covered}");
                }

                breaks++;
                missing = checked(missing + (from - covered - 1));
            }

            end = to;
        }

        return new IdGaps(breaks, missing);
    }

    /// <summary>
    /// hi equal to long.MaxValue means no upper bound was found, so the range is shown open-ended.
    /// </summary>
    private static string Range(long lo, long hi) => lo == hi ? Fixed8.Format(lo) : hi == long.MaxValue ? "от " + Fixed8.Format(lo) : Fixed8.Format(lo) + "–" + Fixed8.Format(hi);
    /// <summary>
    /// The remainder is always in [0, b), even for negative a.
    /// </summary>
    private static long Mod(long a, long b) => ((a % b) + b) % b;

    /// <summary>
    /// Formats to the minute, in UTC.
    /// </summary>
    private static string Utc(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd HH:mm");
    private static string List(List<long> minutes) => string.Join(", ", minutes.Take(MaxListed).Select(Utc)) + (minutes.Count > MaxListed ? ", …" : "");
}
