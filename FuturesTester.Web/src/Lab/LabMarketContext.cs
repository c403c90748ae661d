/*
 * Immutable value records that carry one lab row's market context (time, session, volatility, data
 * gaps, recent moves, levels, medians, volume profile) together with a nested summary of big
 * trades.
 */
namespace FuturesTester.Web.Lab;

/// <summary>
/// Row enriched with Big-Trades and extra context features, for the lab.
/// </summary>
public sealed record LabMarketContext(
    int HourNy, int MinuteNy, string Session, string Weekday,
    double? AtrM5, double? AtrH1,
    int MissingM5, int LongestGapM5, int MissingH1, int LongestGapH1,
    double? Move15, double? Move60,
    double? DayRangePos,
    double? LevelAbove, string? LevelAbovePeriod,
    double? LevelBelow, string? LevelBelowPeriod, bool LevelsReady,
    double? MedianDay, double? MedianWeek, double? MedianMonth,
    double? Vwap, double? Poc, string? ValueArea,
    LabBigTradesNear BigTrades);

/// <summary>
/// Holds buy and sell trade counts as int and their volumes as long, kept separate per side.
/// </summary>
public sealed record LabBigTradesNear(int Buys, int Sells, long BuyVolume, long SellVolume);
