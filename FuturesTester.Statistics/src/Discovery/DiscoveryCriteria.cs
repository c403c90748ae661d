namespace FuturesTester.Statistics.Discovery;

/// <summary>
/// Условия отбора найденных стратегий.
/// </summary>
public sealed record DiscoveryCriteria(
    int MinTradesBack = 100,
    double ForwardRatio = 0.5,
    double PlateauRatio = 0.5,
    double Alpha = 0.05,                 // порог значимости
    int WfTrainMonths = 24,              // окно обучения walk-forward, месяцев
    int WfTestMonths = 6,
    int WfStepMonths = 6,
    double WfPositiveShare = 0.6,
    double WfEfficiency = 0.5,           // эффективность walk-forward = OOS / IS
    int CostStressTicks = 2,
    double YearsPositiveShare = 0.6,
    double MaxYearShare = 0.5,
    int MinYearsForYearCheck = 3,
    double RandomEntryP = 0.05,
    double SecondaryGain = 0.1,
    string Split = "60/20/20",
    int RandomSimulations = 300,
    int MinWfWindows = 4)                // наименьшее число окон walk-forward
{
    /// <summary>
    /// Окна walk-forward на период: если при заданных месяцах окон меньше MinWfWindows, обучающее
    /// окно берётся в половину периода, а тест и шаг делят остаток на MinWfWindows.
    /// </summary>
    public (int train, int test, int step) WalkForwardFor(DateOnly from, DateOnly to)
    {
        var periods = ForwardSplit.Parse(Split).Split(from, to);
        var backFrom = periods.BackFrom;
        var forwardTo = periods.ForwardTo;
        // The check counts only train and step over the back-to-forward span; the test length
        // plays no part.
        if (WalkForwardWindows(backFrom, forwardTo, WfTrainMonths, WfStepMonths) >= MinWfWindows) return (WfTrainMonths, WfTestMonths, WfStepMonths);
        // Whole months, minus one when the end day is not yet reached: 2020-01-15 to 2023-01-10
        // gives 35.
        var months = (forwardTo.Year - backFrom.Year) * 12 + forwardTo.Month - backFrom.Month - (forwardTo.Day < backFrom.Day ? 1 : 0);
        // For 35 months: train 17, then step (35 - 17) / 4 = 4; Max keeps each at least 1 on short
        // periods.
        var train = Math.Max(1, months / 2);
        var step = Math.Max(1, (months - train) / MinWfWindows);
        // The fallback test length is the step, so test windows do not overlap.
        return (train, step, step);
    }

    /// <summary>Число окон walk-forward на периоде.</summary>
    public static int WalkForwardWindows(DateOnly from, DateOnly to, int train, int step)
    {
        var windows = 0;
        // A window counts only when its training part ends on or before the end date.
        for (var start = from; start.AddMonths(train) <= to; start = start.AddMonths(step)) windows++;
        return windows;
    }
}
