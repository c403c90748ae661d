namespace FuturesTester.Statistics;

public sealed record StatisticsSummary(int Trades, int Wins, int Losses, int Flat,
    decimal NetDollars, decimal GrossDollars, decimal CommissionDollars,
    decimal ExpectancyDollars, decimal ExpectancyR,
    decimal WinRatePercent, decimal? ProfitFactor, decimal? AverageWinR, decimal? AverageLossR,
    decimal MaxDrawdownDollars, decimal MaxDrawdownR, int LongestLosingStreak,
    IReadOnlyList<DayResult> WorstDays, Interval ExpectancyRInterval, bool Sufficient,
    int TradingDays, int StopOnEntryMinuteTrades)
{
    public const int MinimumTrades = 100;
    public decimal FundingDollars { get; init; }
}

public static class StrategyStatistics
{
    /// <summary>Resampling count and seed — the research method note in code form.</summary>
    public const int BootstrapResamples = 2000;
    public const int BootstrapSeed = 20261019;

    /// <summary>
    /// Trades are sorted by entry time, with Segment breaking ties, so the drawdown and streak
    /// walks follow time order. Any empty input gives zero expectancy and win rate, null ratios and
    /// averages, and no interval. Win rate divides by all trades, flat ones included.
    /// </summary>
    public static StatisticsSummary Compute(IReadOnlyList<TradeRecord> trades, int worstDays = 5)
    {
        // Only finished trades are accepted, because RMultiple is read with the null-forgiving
        // operator throughout.
        if (trades.Any(t => !t.IsComplete)) throw new ArgumentException("Statistics accept completed trades only", nameof(trades));
        var ordered = trades.OrderBy(t => t.EntryTimeMs).ThenBy(t => t.Segment).ToArray();
        int n = ordered.Length;
        var rs = ordered.Select(t => t.RMultiple!.Value).ToArray();
        var wins = ordered.Where(t => t.NetDollars > 0m).ToArray();
        var losses = ordered.Where(t => t.NetDollars < 0m).ToArray();

        decimal net = ordered.Sum(t => t.NetDollars),
            grossLoss = -losses.Sum(t => t.NetDollars);

        // Peak starts at zero, so a loss before any gain already counts as drawdown. For example,
        // +100 then -300 gives equity -200, peak 100 and drawdown 300.
        decimal equity = 0, peak = 0, maxDD = 0, peakR = 0, maxDDR = 0, cumR = 0;
        int streak = 0, maxStreak = 0;
        foreach (var (t, r) in ordered.Zip(rs))
        {
            equity += t.NetDollars; peak = Math.Max(peak, equity); maxDD = Math.Max(maxDD, peak - equity);
            cumR += r; peakR = Math.Max(peakR, cumR); maxDDR = Math.Max(maxDDR, peakR - cumR);
            // A flat trade (zero net) ends a losing streak, the same as a win does.
            streak = t.NetDollars < 0m ? streak + 1 : 0;
            maxStreak = Math.Max(maxStreak, streak);
        }

        // Each DayResult sums its day's trades, so every day holds at least one trade.
        var days = ordered.GroupBy(t => t.TradingDate)
            .Select(g => new DayResult(g.Key, g.Count(), g.Sum(t => t.NetDollars), g.Sum(t => t.RMultiple!.Value)))
            .ToArray();

        return new StatisticsSummary(
            Trades: n, Wins: wins.Length, Losses: losses.Length, Flat: n - wins.Length - losses.Length,
            NetDollars: net, GrossDollars: ordered.Sum(t => t.GrossDollars),
            CommissionDollars: ordered.Sum(t => t.CommissionDollars),
            ExpectancyDollars: n == 0 ? 0m : net / n, ExpectancyR: n == 0 ? 0m : rs.Sum() / n,
            WinRatePercent: n == 0 ? 0m : 100m * wins.Length / n,
            ProfitFactor: grossLoss == 0m ? null : wins.Sum(t => t.NetDollars) / grossLoss,
            AverageWinR: wins.Length == 0 ? null : wins.Average(t => t.RMultiple!.Value),
            AverageLossR: losses.Length == 0 ? null : losses.Average(t => t.RMultiple!.Value),
            MaxDrawdownDollars: maxDD, MaxDrawdownR: maxDDR, LongestLosingStreak: maxStreak,
            WorstDays: days.OrderBy(d => d.NetDollars).ThenBy(d => d.Date).Take(worstDays).ToArray(),
            ExpectancyRInterval: days.Length < 2 ? null : DayBootstrap(days), Sufficient: n >= StatisticsSummary.MinimumTrades,
            TradingDays: days.Length, StopOnEntryMinuteTrades: ordered.Count(t => t.StopOnEntryMinute))
        { FundingDollars = ordered.Sum(t => t.FundingDollars) };
    }

    /// Expectancy confidence by resampling trading DAYS with replacement: intraday trades of
    /// a day are dependent, so the day is the independent unit.
    private static Interval DayBootstrap(IReadOnlyList<DayResult> days)
    {
        // The fixed seed makes the interval the same on every run for the same days.
        var rnd = new Random(BootstrapSeed);
        var means = new decimal[BootstrapResamples];
        for (int b = 0; b < BootstrapResamples; b++)
        {
            decimal r = 0m;
            int trades = 0;
            // Each resample draws as many days as there are real days.
            for (int i = 0; i < days.Count; i++)
            {
                var d = days[rnd.Next(days.Count)];   // equal probability: 1/D each
                r += d.NetR;
                trades += d.Trades;
            }
            // Pooling R and trade counts weights each day by its trades. Drawing a day with 2
            // trades and +1R plus a day with 1 trade and -2R gives (1 - 2) / 3. The divisor is
            // never zero, since every day has at least one trade.
            means[b] = r / trades;
        }
        Array.Sort(means);
        return new Interval(Percentile(means, 0.025), Percentile(means, 0.975));
    }

    internal static decimal Percentile(IReadOnlyList<decimal> sorted, double p)
    {
        if (sorted.Count == 0) throw new ArgumentException("No values", nameof(sorted));
        // Uses the nearest-rank rule. With 2000 sorted means, p = 0.025 gives rank 50 (index 49)
        // and p = 0.975 gives rank 1950 (index 1949). The clamp keeps p = 0 at the first element.
        int idx = (int)Math.Ceiling(p * sorted.Count);
        return sorted[Math.Clamp(idx - 1, 0, sorted.Count - 1)];
    }
}
