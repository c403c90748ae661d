/*
 * Builds day-level inputs from a segmented run and estimates pass, breach and undecided shares by
 * chaining random contiguous blocks of days into account paths. Each path runs until the risk
 * model reports a breach or a passed exam, or until the horizon runs out. The LayerDay overload of
 * Run replays each day's trades through AccountSim once, up front. The MonteCarloDay overload
 * scores a day by its close and low against the open, capping the loss at the daily limit. Both
 * overloads pass the day counts at which paths ended to Finish, which separately shuffles trade
 * nets to get drawdown and losing-streak percentiles.
 */
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics;

/// <summary>Дневной итог для Монте-Карло: PnL дня и худшая точка дня относительно открытия.</summary>
public sealed record MonteCarloDay(DateOnly Date, decimal Pnl, decimal Low);

/// <summary>
/// Итог Монте-Карло по блочному бутстрэпу дней: доли пройденных, нарушенных и нерешённых попыток,
/// длины путей до исхода и разброс просадки и серий убытков по перетасованным сделкам.
/// </summary>
public sealed record MonteCarloResult(
    int Simulations, int BlockDays, int HorizonDays,
    int Days, int Trades,
    double PassShare, double BreachShare, double UndecidedShare,
    DaySpread? DaysToPass, DaySpread? DaysToBreach,
    double DailyLimitDayShare, double AttemptsWithDailyLimit,
    decimal ActualMaxDrawdown, MoneySpread Drawdown,
    int ActualLosingStreak, StreakSpread LosingStreak);

/// <summary>Перцентили длины пути в торговых днях; <c>null</c> — такого исхода в симуляциях не было.</summary>
public sealed record DaySpread(int P10, int P50, int P90);

/// <summary>Перцентили максимальной просадки по перетасованным сделкам.</summary>
public sealed record MoneySpread(decimal P50, decimal P90, decimal P95, decimal P99);

/// <summary>Перцентили самой длинной серии торговых убытков подряд внутри симуляции.</summary>
public sealed record StreakSpread(int P50, int P90, int P95, int P99);

public static class MonteCarlo
{
    /// <summary>Дни прогона, разложенные по датам — поле для блочного бутстрэпа.</summary>
    public static IReadOnlyList<MonteCarloDay> DaysOf(SegmentedRunResult run) =>
        [.. run.Segments.SelectMany(s => s.Run.Days).Select(d => new MonteCarloDay(d.Date, d.Close - d.Open, d.Low - d.Open))];

    /// <summary>Дневные слои для уровневой Монте-Карло: сделки по торговым датам, включая дни без сделок.</summary>
    public static IReadOnlyList<LayerDay> LayerDaysOf(SegmentedRunResult run)
    {
        // Only trades that are complete or have a non-empty Path are kept. Each date's trades are
        // ordered by entry time, then by number, so the order in which a day is replayed does not
        // depend on input order.
        var byDate = run.AllTrades
            .Where(t => t.IsComplete || t.Path is { Count: > 0 })
            .GroupBy(t => t.TradingDate)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<TradeRecord>)g.OrderBy(t => t.EntryTimeMs).ThenBy(t => t.Number).ToArray());

        // Dates come from both the run's days and the trade dates, so every such date appears
        // exactly once. A day without trades gets an empty list, and the result is sorted by date.
        return [.. run.Segments
            .SelectMany(s => s.Run.Days)
            .Select(d => d.Date)
            .Concat(byDate.Keys)
            .Distinct()
            .Order()
            .Select(d => new LayerDay(d, byDate.GetValueOrDefault(d) ?? []))];
    }

    /// <summary>
    /// Монте-Карло по уровневому слою: каждый день проигрывается через AccountSim,
    /// затем блоки дней склеиваются в путь счёта.
    /// </summary>
    public static MonteCarloResult Run(
        IReadOnlyList<LayerDay> days, IReadOnlyList<decimal> tradeNets, MonteCarloOptions options)
    {
        if (days.Count == 0) throw new ArgumentException("Монте-Карло: нет ни одного дня");
        if (options.Simulations < 1 || options.BlockDays < 1 || options.HorizonDays < 1)
            throw new ArgumentException("Монте-Карло: неверные настройки");

        // The block is clamped to the sample size. With 3 days and BlockDays 5, every block is all
        // 3 days and rng.Next(1) always picks start 0.
        var block = Math.Min(options.BlockDays, days.Count);
        var profile = options.Profile ?? AccountProfile.LucidFlex50k;
        var costs = options.Costs ?? LayerCosts.None;
        // Отдельный день проигрывается без MLL, цели и консистентности: их ведёт риск-модель симуляции.
        var dayOnly = profile with { MaxLossAmount = null, TrailingMll = false, MllLockBalance = null,
            ProfitTarget = null, ConsistencyShare = null };

        // Every day is replayed once on the same placeholder date with a fresh AccountSim. The
        // simulations below only reuse these per-day results, so their cost does not grow with
        // trade counts.
        var daySeries = days
            .Select(d => new AccountSim(dayOnly, costs).PlayDay(new DateOnly(2000, 1, 3), d.Trades))
            .ToArray();

        var passDays = new List<int>();
        var breachDays = new List<int>();
        var withLimit = 0;
        for (var i = 0; i < options.Simulations; i++)
        {
            // Each simulation gets its own seed derived from options.Seed. With Seed 0,
            // simulations 0 and 1 use 7919 and 15838, so equal options reproduce equal paths.
            var rng = new Random(options.Seed + (7919 * (i + 1)));
            var risk = new LucidFlex50kRisk(profile);
            var balance = profile.InitialBalance;
            // Simulated days take consecutive calendar dates from a fixed start, weekends
            // included. The path length is measured by count, not by real dates.
            var day = new DateOnly(2000, 1, 3);
            var count = 0;
            var limitThisPath = false;
            var settled = false;

            while (!settled && count < options.HorizonDays)
            {
                // Start ranges from 0 to days.Count - block, so start + k stays inside daySeries.
                // With 10 days and a block of 3, start is 0 to 7.
                var start = rng.Next(days.Count - block + 1);
                for (var k = 0; k < block && !settled && count < options.HorizonDays; k++)
                {
                    var d = daySeries[start + k];
                    limitThisPath |= d.DailyLimit;
                    // The day is opened at the current balance, and its worst point is observed
                    // before the Pnl is added, so an intraday dip can breach even when the day
                    // closes higher.
                    risk.StartDay(day, balance);
                    risk.Observe(balance + d.Low);
                    balance += d.Pnl;
                    day = day.AddDays(1);
                    count++;

                    // пол MLL проверяется и по балансу конца дня, ещё до закрытия дня
                    if (risk.Outcome == RiskOutcome.AccountBreached || balance <= risk.MaxLossFloor)
                    {
                        // Count is the 1-based number of the simulated day on which the path was
                        // decided.
                        breachDays.Add(count);
                        settled = true;
                    }
                    else if (d.Unknown)
                    {
                        // Neither list gets an entry and CloseDay is skipped, so Finish counts
                        // this path as undecided.
                        settled = true;   // частичный день не решается — считать его удачным было бы ложью
                    }
                    else
                    {
                        // The day is closed only when it was not already breached and is not
                        // partial. Closing can still breach the account or mark the exam passed.
                        risk.CloseDay(balance);
                        if (risk.Outcome == RiskOutcome.AccountBreached) { breachDays.Add(count); settled = true; }
                        else if (risk.ExamPassed) { passDays.Add(count); settled = true; }
                    }
                }
            }
            // This counts paths, not days, in which at least one played day hit the daily limit.
            if (limitThisPath) withLimit++;
        }

        // The limit-day share is taken over the distinct input days, not over the days sampled in
        // simulations.
        return Finish(options, block, days.Count, tradeNets, passDays, breachDays,
            daySeries.Count(d => d.DailyLimit) / (double)days.Count,
            withLimit);
    }

    public static MonteCarloResult Run(
        IReadOnlyList<MonteCarloDay> days, IReadOnlyList<decimal> tradeNets, MonteCarloOptions options)
    {
        if (days.Count == 0) throw new ArgumentException("Монте-Карло: нет ни одного дня");
        if (options.Simulations < 1 || options.BlockDays < 1 || options.HorizonDays < 1)
            throw new ArgumentException("Монте-Карло: неверные настройки");

        var block = Math.Min(options.BlockDays, days.Count);
        var profile = options.Profile ?? AccountProfile.LucidFlex50k;
        var dailyLimit = profile.DailyLossLimit;

        var passDays = new List<int>();
        var breachDays = new List<int>();
        var withLimit = 0;

        for (var i = 0; i < options.Simulations; i++)
        {
            var rng = new Random(options.Seed + (7919 * (i + 1)));
            var risk = new LucidFlex50kRisk(profile);
            var balance = profile.InitialBalance;
            var day = new DateOnly(2000, 1, 3);
            var count = 0;
            var limitThisPath = false;

            while (count < options.HorizonDays)
            {
                // блоки не выходят за конец выборки
                var start = rng.Next(days.Count - block + 1);
                for (var k = 0; k < block && count < options.HorizonDays; k++)
                {
                    var d = days[start + k];
                    // With a limit of 1000 and a Low of -1200, the day hits the limit. The risk
                    // model observes balance - 1000, and the balance falls by exactly 1000
                    // whatever the close was.
                    var hit = dailyLimit.HasValue && d.Low <= -dailyLimit.Value;
                    limitThisPath |= hit;
                    risk.StartDay(day, balance);
                    risk.Observe(balance + (dailyLimit is { } cap ? Math.Max(d.Low, -cap) : d.Low));
                    balance += hit ? -dailyLimit!.Value : d.Pnl;
                    risk.CloseDay(balance);
                    day = day.AddDays(1);
                    count++;

                    // The break leaves only the block loop. The check after the loop ends the
                    // path, so no more blocks are drawn once the outcome is decided.
                    if (risk.Outcome == RiskOutcome.AccountBreached) { breachDays.Add(count); break; }
                    if (risk.ExamPassed) { passDays.Add(count); break; }
                }
                if (risk.Outcome is RiskOutcome.AccountBreached || risk.ExamPassed) break;
            }
            if (limitThisPath) withLimit++;
        }

        return Finish(options, block, days.Count, tradeNets, passDays, breachDays,
            dailyLimit is { } limit ? days.Count(d => d.Low <= -limit) / (double)days.Count : 0, withLimit);
    }

    private static MonteCarloResult Finish(
        MonteCarloOptions options, int block, int dayCount, IReadOnlyList<decimal> tradeNets,
        List<int> passDays, List<int> breachDays, double limitDayShare, int withLimit)
    {
        // The actual drawdown and streak use the trade nets in the order they were given.
        var actualPath = Path(tradeNets);

        // Перетасовка сделок не оставит MAE от свечей, но даст распределение просадки и серии
        // убытков этой выборки.
        var drawdowns = new decimal[tradeNets.Count == 0 ? 0 : options.Simulations];
        var streaks = new int[drawdowns.Length];
        // Each shuffle starts from the previous permutation. A Fisher–Yates pass still yields a
        // uniform permutation from any starting order.
        var shuffled = tradeNets.ToArray();
        for (var i = 0; i < drawdowns.Length; i++)
        {
            // A different multiplier gives shuffle seeds that differ from the path seeds used for
            // the same index.
            var rng = new Random(options.Seed + (104729 * (i + 1)));
            // тасовка Фишера–Йетса с собственным сидом: прогоны с одним сидом воспроизводимы
            for (var s = shuffled.Length - 1; s > 0; s--)
            {
                var j = rng.Next(s + 1);
                (shuffled[s], shuffled[j]) = (shuffled[j], shuffled[s]);
            }
            (drawdowns[i], streaks[i]) = Path(shuffled);
        }
        // Both arrays are sorted because Rank reads percentiles by index.
        Array.Sort(drawdowns);
        Array.Sort(streaks);

        var sims = (double)options.Simulations;
        // The undecided share is the remainder: paths that hit the horizon or stopped on a partial
        // day.
        return new MonteCarloResult(
            options.Simulations, block, options.HorizonDays, dayCount, tradeNets.Count,
            passDays.Count / sims, breachDays.Count / sims,
            (sims - passDays.Count - breachDays.Count) / sims,
            Spread(passDays), Spread(breachDays), limitDayShare, withLimit / sims,
            actualPath.MaxDrawdown,
            drawdowns.Length == 0 ? new MoneySpread(0, 0, 0, 0) : new MoneySpread(
                Rank(drawdowns, 0.50), Rank(drawdowns, 0.90), Rank(drawdowns, 0.95), Rank(drawdowns, 0.99)),
            actualPath.LosingStreak,
            streaks.Length == 0 ? new StreakSpread(0, 0, 0, 0) : new StreakSpread(
                Rank(streaks, 0.50), Rank(streaks, 0.90), Rank(streaks, 0.95), Rank(streaks, 0.99)));
    }

    /// <summary>
    /// Drawdown is measured from a running peak that starts at 0. For nets +100, -150, +20, the
    /// balances are 100, -50, -30, so the drawdown is 150. A zero net resets the losing streak just
    /// as a win does.
    /// </summary>
    private static (decimal MaxDrawdown, int LosingStreak) Path(IReadOnlyList<decimal> nets)
    {
        decimal balance = 0;
        decimal high = 0;
        decimal drawdown = 0;
        var streak = 0;
        var maxStreak = 0;
        foreach (var net in nets)
        {
            balance += net;
            high = Math.Max(high, balance);
            drawdown = Math.Max(drawdown, high - balance);
            streak = net < 0 ? streak + 1 : 0;
            maxStreak = Math.Max(maxStreak, streak);
        }

        return (drawdown, maxStreak);
    }

    /// <summary>Перцентили по методу ближайшего ранга: значение с округлением ранга вверх.</summary>
    private static DaySpread? Spread(List<int> values)
    {
        // Null means no simulation reached this outcome.
        if (values.Count == 0) return null;
        var sorted = values.Order().ToArray();
        return new DaySpread(Rank(sorted, 0.1), Rank(sorted, 0.5), Rank(sorted, 0.9));
    }

    /// <summary>
    /// The rank is rounded up and the index clamped. With 10 values and p = 0.5, the index is
    /// ceil(5) - 1 = 4, and with a single value every p returns it.
    /// </summary>
    private static T Rank<T>(T[] sorted, double p) =>
        sorted[Math.Clamp((int)Math.Ceiling(p * sorted.Length) - 1, 0, sorted.Length - 1)];
}
