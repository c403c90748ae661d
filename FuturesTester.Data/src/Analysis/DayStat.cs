namespace FuturesTester.Data.Analysis;

/// <summary>Statistics of a day: number of bars, volume, first and last bar.</summary>
/// <param name="MaxGapMinutes">The longest gap between the bars of the day, in minutes; 1 means a continuous day.</param>
public sealed record DayStat(
    int BarCount,
    long Volume,
    long FirstBarMs,
    long LastBarMs,
    int MaxGapMinutes);
