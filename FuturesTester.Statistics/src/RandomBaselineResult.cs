namespace FuturesTester.Statistics;

/// <summary>
/// Aggregate of a Monte-Carlo random-entry baseline. Each simulation produces one
/// mean-R number; the percentiles + p-value cliff this aggregate captures are
/// the load-bearing statistic for the verify gate.
/// </summary>
/// <param name="Simulations">Number of simulations resampled.</param>
/// <param name="TradesUsed">Number of REAL TAKEs used as the sample pool.</param>
/// <param name="TradesSkipped">Number of REAL NoTrades skipped (not yet backfilled).</param>
/// <param name="StrategyMeanR">The strategy's actual mean-R on the sample (= pool mean).</param>
/// <param name="BaselineMeanR">Mean across simulations of each sim's mean-R.</param>
/// <param name="BaselineP05">5th percentile of the per-simulation mean-R distribution.</param>
/// <param name="BaselineP50">50th percentile (median) — the typical random outcome.</param>
/// <param name="BaselineP95">95th percentile of the per-simulation mean-R distribution.</param>
/// <param name="SimulationsAtLeastStrategy">
/// Count of simulations whose mean-R &gt;= strategy's mean-R. Add 1 for the +1
/// numerator adjustment before computing the standard p-value; the
/// <see cref="PValue"/> property applies it.
/// </param>
public sealed record RandomBaselineResult(
    int Simulations,
    int TradesUsed,
    int TradesSkipped,
    decimal StrategyMeanR,
    decimal BaselineMeanR,
    decimal BaselineP05,
    decimal BaselineP50,
    decimal BaselineP95,
    int SimulationsAtLeastStrategy)
{
    /// <summary>
    /// Empirical p-value of the strategy's outcome under the null hypothesis of
    /// random entry. Smaller is "more likely that the strategy beats random".
    /// </summary>
    /// <remarks>p = (count(simulated mean-R &gt;= strategy mean-R) + 1) / (Simulations + 1)</remarks>
    public decimal PValue =>
        ((decimal)SimulationsAtLeastStrategy + 1) / ((decimal)Simulations + 1);
}
