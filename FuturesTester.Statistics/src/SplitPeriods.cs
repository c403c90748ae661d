namespace FuturesTester.Statistics;

/// <summary>
/// Части одного периода: бэктест, форвард и, при делении на три части, финальная проверка.
/// </summary>
public sealed record SplitPeriods(
    DateOnly BackFrom, DateOnly BackTo, DateOnly ForwardFrom, DateOnly ForwardTo,
    DateOnly? FinalFrom = null, DateOnly? FinalTo = null);

/// <summary>
/// Правило деления периода на бэктест и форвард: доля форварда 1/N, первый день форварда
/// или три доли дней в процентах (бэктест / форвард / финал).
/// </summary>
public sealed class ForwardSplit
{
    readonly int? _parts;
    readonly DateOnly? _from;
    readonly (int Back, int Forward, int Final)? _three;

    ForwardSplit(int? parts, DateOnly? from, (int, int, int)? three = null)
    {
        _parts = parts;
        _from = from;
        _three = three;
    }

    /// <summary>
    /// «1/2» … «1/10» (последняя доля периода уходит форварду), дата начала форварда «2026-01-01» (бэктест до дня
    /// перед ней) или три части «60/20/20» — проценты дней под бэктест, форвард и финал, каждая не меньше 5,
    /// суммой 100. Неверная запись — ArgumentException.
    /// </summary>
    public static ForwardSplit Parse(string? text)
    {
        text = (text ?? "").Trim();
        var triple = text.Split('/');
        if (triple.Length == 3)
        {
            var ps = triple.Select(x => int.TryParse(x, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1).ToArray();
            // Each field is parsed with NumberStyles.None, so a sign, spaces or an empty field
            // become -1 and fail the at-least-5 check. For example, 60/20/20 passes, while 90/5/4
            // fails.
            if (!ps.Any(v => v < 5) && ps.Sum() == 100) return new ForwardSplit(null, null, (ps[0], ps[1], ps[2]));
            throw new ArgumentException($"Three parts: '{text}' — percent of the days for backtest / forward / final check, each at least 5, adding up to 100 (e.g. 60/20/20)");
        }
        // A date is tried before 1/N, so the single-slash form is reached only when the text is
        // not a valid yyyy-MM-dd date.
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var from))
            return new ForwardSplit(null, from);
        var slash = text.Split('/');
        if (slash.Length == 2 && slash[0] == "1" && int.TryParse(slash[1], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var parts) && parts is >= 2 and <= 10)
            return new ForwardSplit(parts, null);
        throw new ArgumentException($"Forward test: '{text}' — write the forward share as 1/2 … 1/10 or its first day as YYYY-MM-DD");
    }

    /// <summary>Правило текстом, как его понял разбор.</summary>
    public string Text => _three is { } t ? $"{t.Back}/{t.Forward}/{t.Final}" : _parts != null ? $"1/{_parts}" : $"с {_from:yyyy-MM-dd}";

    /// <summary>Сведение к датам: 1/N — последняя 1/N периода форварду, остальное бэктесту; дата — форвард с неё;
    /// три части — по долям дней. Каждой части нужен хотя бы день.</summary>
    public SplitPeriods Split(DateOnly from, DateOnly to)
    {
        if (to < from) throw new ArgumentException("The period ends before it starts");
        if (_three is { } t)
        {
            var n = to.DayNumber - from.DayNumber + 1;
            // Boundaries are rounded down from whole-day counts, and the long cast keeps the
            // product from overflowing. For 100 days at 60/20/20, f1 is from+60 and f2 is from+80,
            // giving backtest days 0–59, forward 60–79 and final 80–99.
            var f1 = from.AddDays((int)((long)n * t.Back / 100));
            var f2 = from.AddDays((int)((long)n * (t.Back + t.Forward) / 100));
            // This check turns a split with no days in some part into an error. For a 3-day period
            // at 60/20/20, f1 = from+1 and f2 = from+2, which passes with one day per part.
            if (f1 <= from || f2 <= f1 || f2 > to) // на каждую часть нужен хотя бы день
                throw new ArgumentException($"The period {from:yyyy-MM-dd} – {to:yyyy-MM-dd} is too short for three parts");
            return new SplitPeriods(from, f1.AddDays(-1), f1, f2.AddDays(-1), f2, to);
        }
        DateOnly forwardFrom;
        if (_parts is { } parts)
        {
            var n = to.DayNumber - from.DayNumber + 1;
            // The forward part takes the last 1/N of the period, rounded toward the backtest. For
            // 10 days at 1/3, forwardFrom is from+6, so forward gets 4 days.
            forwardFrom = from.AddDays((int)((long)n * (parts - 1) / parts));
        }
        else forwardFrom = _from!.Value;
        // A given date must fall strictly after from and no later than to. A date outside the
        // period is rejected rather than clipped.
        if (forwardFrom <= from || forwardFrom > to)
            throw new ArgumentException($"The forward test from {forwardFrom:yyyy-MM-dd} must leave days for both parts of {from:yyyy-MM-dd} – {to:yyyy-MM-dd}");
        return new SplitPeriods(from, forwardFrom.AddDays(-1), forwardFrom, to);
    }
}
