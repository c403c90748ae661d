namespace FuturesTester.Data.Crypto;

using System.Globalization;
using System.IO;

/// <summary>A payment of funding with the mark price at the time of the payment.</summary>
public readonly record struct FundingPoint(
    long TimeMs,
    int IntervalHours,
    decimal Rate,
    /* the mark price in the payment minute; if it is missing or simply not there — null.
       do not completely skip the payment thereby. */
    decimal? Mark);

/// <summary>The symbol’s schedule of funding payments.</summary>
/// <remarks>
/// Нулевая ставка — настоящая выплата.
/// </remarks>
public static class FundingSchedule
{
    /// <summary>
    /// The symbol’s schedule of funding payments in the interval [from, to] UTC,
    /// each payment with the mark price of its minute.
    /// </summary>
    public static List<FundingPoint> Load(CryptoStore store, string symbol, DateOnly from, DateOnly to)
    {
        var lo = CryptoStore.DayStartMs(from);
        // The upper bound is the start of the day after to, so the whole last day is included.
        var hi = CryptoStore.DayStartMs(to.AddDays(1));
        var fundings = store.ReadFunding(symbol)
            .Where(f => f.TimeMs >= lo && f.TimeMs < hi)
            .OrderBy(f => f.TimeMs)
            .ToList();

        /* a payment off the whole minute or a double payment in the dataset is who knows whose error — do not read it silently */
        for (var i = 0; i < fundings.Count; i++)
        {
            // Mark prices are keyed by minute open time, so a payment off the minute could never
            // match one.
            if (fundings[i].TimeMs % CryptoStore.MsPerMinute != 0)
            {
                throw new InvalidDataException($"{symbol}: выплата {fundings[i].TimeMs} не на целой минуте");
            }
            if (i > 0 && fundings[i].TimeMs == fundings[i - 1].TimeMs)
            {
                throw new InvalidDataException($"{symbol}: выплата {fundings[i].TimeMs} дважды");
            }
        }

        /* settlement minute is never in the file with the minute bars of ordinary prices. */
        var marks = new Dictionary<long, long>();
        // Mark minutes are read one calendar month at a time for months that have payments.
        foreach (var month in fundings.Select(r => CryptoStore.UtcDay(r.TimeMs)).Select(d => new DateOnly(d.Year, d.Month, 1)).Distinct())
        {
            var monthFundings = fundings
                .Where(r => CryptoStore.UtcDay(r.TimeMs) is var d && d.Year == month.Year && d.Month == month.Month)
                .Select(r => r.TimeMs).ToHashSet();
            foreach (var m in store.ReadMarkMinutes(symbol, month, month.AddMonths(1).AddDays(-1)))
            {
                // Only the payment minutes are kept, so memory stays small for long ranges.
                if (monthFundings.Contains(m.OpenTimeMs))
                {
                    marks[m.OpenTimeMs] = m.Open;
                }
            }
        }

        return [.. fundings.Select(r => new FundingPoint(
            r.TimeMs,
            r.IntervalHours,
            r.Rate,
            marks.TryGetValue(r.TimeMs, out var v) ? v / (decimal)Fixed8.One : null))];
    }

    /// <summary>
    /// Interruptions in the schedule over the whole test interval that are longer than the declared period between
    /// payments.
    /// </summary>
    public static List<string> Gaps(IReadOnlyList<FundingPoint> fundings, long firstMinuteMs, long lastMinuteMs)
    {
        string T(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
            .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        if (fundings.Count == 0)
        {
            return [$"ни одной выплаты финансирования за {T(firstMinuteMs)}–{T(lastMinuteMs)}"];
        }
        var gaps = new List<string>();
        // The leading gap is measured against the first payment's own interval.
        if (fundings[0].TimeMs - firstMinuteMs > fundings[0].IntervalHours * 3_600_000L)
        {
            gaps.Add($"нет выплат с {T(firstMinuteMs)} до {T(fundings[0].TimeMs)}");
        }
        for (var i = 1; i < fundings.Count; i++)
        {
            // The larger of the two intervals is used, so an interval change is not reported as a
            // gap.
            if (fundings[i].TimeMs - fundings[i - 1].TimeMs >
                Math.Max(fundings[i].IntervalHours, fundings[i - 1].IntervalHours) * 3_600_000L)
            {
                gaps.Add($"нет выплат между {T(fundings[i - 1].TimeMs)} и {T(fundings[i].TimeMs)}");
            }
        }
        // The trailing gap uses the last payment's interval up to the last minute of the test.
        if (lastMinuteMs - fundings[^1].TimeMs > fundings[^1].IntervalHours * 3_600_000L)
        {
            gaps.Add($"нет выплат с {T(fundings[^1].TimeMs)} до {T(lastMinuteMs)}");
        }
        return gaps;
    }
}
