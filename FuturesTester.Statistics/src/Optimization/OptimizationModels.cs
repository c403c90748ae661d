using System;
using System.Collections.Generic;

namespace FuturesTester.Statistics.Optimization;

/// <summary>One tested combination's outcome. <see cref="Settings"/> is the full config at that point;
/// <see cref="Varied"/> is the subset that actually changed (what the candidate table shows).</summary>
public sealed record OptimizationRow(
    int Index,
    IReadOnlyDictionary<string, string> Settings,
    IReadOnlyDictionary<string, string> Varied,
    int Trades,
    decimal NetDollars,
    decimal ExpectancyDollars,
    decimal WinRatePercent,
    decimal? ProfitFactor,
    decimal MaxDrawdownDollars,
    double TStat,
    decimal? NeighborExpectancy,
    bool Enough,
    bool AboveThreshold,
    string? Error,
    // Account side — filled only when the run asks for it.
    decimal AccountNet = 0m,
    int AccountPassed = 0,
    int AccountBreached = 0,
    // Forward results: "held" means forward traded at least a third of the search's MinTrades (at least
    // one trade), with positive expectancy, at half the backtest's expectancy or better.
    // Null when the row has no forward results.
    int? ForwardTrades = null,
    decimal? ForwardNet = null,
    decimal? ForwardExpectancy = null,
    double? ForwardTStat = null,
    bool ForwardHeld = false)
{
    /// <summary>
    /// Integer division sets the forward trade floor: MinTrades 9 needs 3 forward trades, and
    /// MinTrades 2 gives 0, which is raised to 1. When the backtest expectancy is zero or negative,
    /// any positive forward expectancy holds. Otherwise forward must reach half of it: with a
    /// backtest of 40, a forward of 20 holds and 19.99 does not.
    /// </summary>
    public static bool Held(decimal backExpectancy, int forwardTrades, decimal forwardExpectancy,
        int minTrades)
    {
        // A forward window with too few trades holds nothing.
        if (forwardTrades < Math.Max(1, minTrades / 3))
            return false;

        // Forward expectancy must be positive and, when the backtest was positive, at least half of it.
        return forwardExpectancy > 0m
            && (backExpectancy <= 0m || forwardExpectancy >= backExpectancy / 2);
    }
}

/// <summary>
/// Summary of one search. Threshold and MinTrades are stored here because each row's Enough and
/// AboveThreshold were judged against them.
/// </summary>
public sealed record OptimizationResult(
    string Strategy,
    DateOnly From,
    DateOnly SearchTo,
    SplitPeriods? Periods,
    int Combinations,
    int Evaluated,
    bool Cancelled,
    double Threshold,
    int MinTrades,
    IReadOnlyList<OptimizationRow> Rows,
    // Total variants evaluated.
    int VariantsTried);
