/*
 * Holds the level-detection options and their range check, the PriceLevel record, and a snapshot
 * that exposes levels as tradable only once it is ready.
 */
namespace FuturesTester.Levels;

public sealed record LevelOptions(
    int AllowedBodyBreaks = 3,
    int AllowedWickTouches = 3,
    int SearchDepthPercent = 50,
    int MinimumCompletedDailyCandles = 30,
    int? MergeTicks = null)
{
    public void Validate()
    {
        // A null MergeTicks compares false, so it passes; SearchDepthPercent must lie in 1..99.
        if (AllowedBodyBreaks < 0 || AllowedWickTouches < 0 || MergeTicks < 0 ||
            SearchDepthPercent is < 1 or > 99 || MinimumCompletedDailyCandles < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(LevelOptions));
        }
    }
}

public sealed record PriceLevel(
    LevelPeriod Period,
    LevelKind Kind,
    int PriceTicks,
    DateOnly CandleDate,
    LevelBreakStatus BreakStatus,
    int BodyBreakthroughs,
    int WickTouches,
    decimal DistancePercent,
    bool ExcludeFromTrading = false,
    bool IsProvisional = false)
{
    public bool IsDashed => BreakStatus == LevelBreakStatus.BrokenOnce;
}

public sealed record LevelSnapshot(
    DateOnly TradingDate,
    long AsOfBarMs,
    IReadOnlyList<PriceLevel> Levels,
    int CompletedDailyCandles,
    bool IsReadyForTrading,
    int DailyHistory = 0,
    int WeeklyHistory = 0,
    int MonthlyHistory = 0)
{
    /// <summary>
    /// All three counts must meet their thresholds, so 252 daily, 104 weekly and 23 monthly candles
    /// is still incomplete.
    /// </summary>
    public bool IsHistoryComplete =>
        DailyHistory >= 252 && WeeklyHistory >= 104 && MonthlyHistory >= 24;

    public IReadOnlyList<PriceLevel> Tradable
    {
        get
        {
            // A snapshot that is not ready yields an empty list even when Levels has entries;
            // otherwise excluded levels are dropped.
            return IsReadyForTrading
                ? Levels.Where(x => !x.ExcludeFromTrading).ToArray()
                : Array.Empty<PriceLevel>();
        }
    }
}
