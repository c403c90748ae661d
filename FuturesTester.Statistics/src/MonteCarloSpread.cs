/*
 * Holds spread results as named points: integer day counts, decimal money amounts, and integer
 * streak lengths.
 */
namespace FuturesTester.Statistics;

public sealed record DaySpread(int P10, int P50, int P90);

public sealed record MoneySpread(decimal P50, decimal P90, decimal P95, decimal P99);

public sealed record StreakSpread(int P50, int P90, int P95, int P99);
