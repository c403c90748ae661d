using System.Globalization;

namespace FuturesTester.Web.Research;

/// <summary>
/// Пример сетапа: индекс бара, торговый день, сторона сделки и результат в R.
/// </summary>
public sealed record SetupExample(int Index, DateOnly TradingDate, int Side, double R);

/// <summary>
/// Условие сетапа. Или пороговое — фича с одной стороны порога, <see cref="Value"/> пуст,
/// — или соответствие — фича равна метке <see cref="Value"/>.
/// </summary>
public sealed record SetupRuleCondition(string Feature, string Op, double Threshold, string? Value)
{
    /// <summary>Условие одной строкой.</summary>
    public string Text => Value is null
        ? $"{Feature} {Op} {Threshold.ToString("0.###", CultureInfo.InvariantCulture)}"
        : Feature + " = " + Value;
}

/// <summary>
/// Сводка значений результата R — средняя, t-статистика и доля прибыльных.
/// </summary>
public sealed record PartStats(int Trades, double? MeanR, double? TStat, double? WinShare)
{
    /// <summary>По списку значений R считает сводку одной части выборки.</summary>
    /// <param name="r">Список значений результата в R.</param>
    public static PartStats Of(IReadOnlyCollection<double> r)
    {
        var n = r.Count;
        // An empty part returns nulls instead of calling Average, which throws on an empty
        // sequence.
        if (n == 0)
            return new PartStats(0, null, null, null);

        var mean = r.Average();
        // Sample variance uses n - 1. With a single value it is set to 0, which makes the
        // t-statistic null.
        var variance = n > 1 ? r.Sum(x => (x - mean) * (x - mean)) / (n - 1) : 0.0;
        // The t-statistic is mean divided by the standard error sqrt(variance / n). For example,
        // mean 0.5, variance 1 and n = 4 give 0.5 / 0.5 = 1.0. A variance at or below 1e-12 (one
        // trade, or all R equal) yields null instead of dividing by zero. Win share counts only R
        // strictly above zero, so break-even trades are not wins.
        return new PartStats(n,
            Math.Round(mean, 4),
            variance > 1e-12 ? Math.Round(mean / Math.Sqrt(variance / n), 3) : null,
            Math.Round((double)r.Count(x => x > 0) / n, 3));
    }
}

/// <summary>
/// Найденное правило: условия входа, период подбора и проверка на непришедших данных.
/// </summary>
public sealed record SetupRule(
    string Side, double StopScale, IReadOnlyList<SetupRuleCondition> Conditions,
    PartStats Backtest, PartStats Forward, bool BeatsChance, bool HoldsForward,
    bool Steady = false, int QuartersUp = 0, int Quarters = 0)
{
    /// <summary>Условия входа одной строкой.</summary>
    public string Text => string.Join(" и ", Conditions.Select(c => c.Text));

    /// <summary>
    /// Правило проверочное: лучше монетки на подборе, устойчиво
    /// и не разваливается на непришедших данных.
    /// </summary>
    public bool Passed => BeatsChance && Steady && HoldsForward;
}

/// <summary>
/// Эталон стороны — та же сделка без условий.
/// </summary>
public sealed record SetupBaseline(string Side, double StopScale, PartStats Backtest, PartStats Forward);
