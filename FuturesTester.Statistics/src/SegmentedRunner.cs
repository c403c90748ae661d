using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;

namespace FuturesTester.Statistics;

/// <summary>
/// Прогон всего периода кусками: аккаунт умер — заводим новый на следующем дне, до
/// последней даты. Реализованный результат накапливается между попытками и добавляется
/// к балансу следующего счёта; внутри попытки счёт ведёт сам себя.
/// </summary>
public sealed record SegmentedRunResult(
    DateOnly From, DateOnly To, DailyLossMode DailyLossMode,
    IReadOnlyList<SegmentResult> Segments, IReadOnlyList<DateOnly> SkippedDates)
{
    /// <summary>Все сделки всех попыток, включая незакрытую последнюю.</summary>
    public IReadOnlyList<TradeRecord> AllTrades => Segments.SelectMany(x => x.Trades).ToArray();

    /// <summary>
    /// Completed trades on the ordinary account path; research trades and the open trade are
    /// excluded.
    /// </summary>
    public IReadOnlyList<TradeRecord> AccountTrades =>
        AllTrades.Where(x => x.IsComplete && !x.IsResearch).ToArray();

    /// <summary>
    /// Completed research trades only, kept apart from account results.
    /// </summary>
    public IReadOnlyList<TradeRecord> ResearchTrades =>
        AllTrades.Where(x => x.IsComplete && x.IsResearch).ToArray();

    /// <summary>
    /// Trades still open when their attempt ended, typically the last attempt.
    /// </summary>
    public IReadOnlyList<TradeRecord> IncompleteTrades =>
        AllTrades.Where(x => !x.IsComplete).ToArray();

    /// <summary>Дни нарушения на всех траекториях с их числами — для листа «Дни DLL».</summary>
    public IReadOnlyList<DailyLock> DailyLossDays =>
        Segments.SelectMany(x => x.Run.DailyLocks).ToArray();

    /// <summary>Сколько счетов сработали на максимальном убытке за весь период.</summary>
    public int AccountsBreached => Segments.Count(x => x.End == AttemptEnd.MaxLossBreached);

    /// <summary>
    /// Breaches after a same-day daily-loss violation or with research trades; these are not
    /// counted in AccountsBreached.
    /// </summary>
    public int AccountsBreachedOnResearchPath =>
        Segments.Count(x => x.End == AttemptEnd.MaxLossAfterResearch);

    /// <summary>
    /// Attempts whose risk fill could not be determined are counted apart from breaches and passes.
    /// </summary>
    public int AccountsWithUnknownEnd => Segments.Count(x => x.End == AttemptEnd.RiskFillUnknown);

    public int ExamsPassed => Segments.Count(x => x.End == AttemptEnd.Passed);

    /// <summary>
    /// Проходки после нарушения дневного — их как проходку считать нельзя.
    /// </summary>
    public int ExamsPassedOnResearchPath =>
        Segments.Count(x => x.End == AttemptEnd.PassedOnResearchPath);

    /// <summary>Стратегия упала на одной из попыток.</summary>
    public bool StoppedByStrategyError => Segments.Any(x => x.End == AttemptEnd.StrategyError);
}

public static class SegmentedRunner
{
    /// <summary>
    /// Прогон по сырым барам: ряд строится здесь или берётся из кэша по диапазону сборки.
    /// </summary>
    public static SegmentedRunResult Run(
        IReadOnlyDictionary<ContractSymbol, Bar[]> bars, DateOnly from, DateOnly to,
        Func<SegmentContext, IBarStrategy> strategyFactory, RunSettings settings,
        SessionCalendar calendar = null, SegmentedRunCache cache = null)
    {
        if (to < from) throw new ArgumentException("Last date precedes first date");
        calendar ??= SessionCalendar.ForRoot(settings.Root);
        // The series is built from the warmup start, not from the first date, so the first attempt
        // has history to warm up on.
        var seriesStart = WarmupStart(from);
        var series = cache == null
            ? new ContinuousSeries(settings.Root, seriesStart, to, bars, calendar)
            : cache.Series(
                // Ключ — ровно диапазон сборки ряда: любой общий кусок у двух
                // запусков идёт одной сборкой. Пересекающиеся, но разные
                // диапазоны строят по своему (диапазон пишется в идентичность).
                $"{settings.Root}|{seriesStart:yyyyMMdd}|{to:yyyyMMdd}",
                () => new ContinuousSeries(settings.Root, seriesStart, to, bars, calendar));
        // Both overloads reject a reversed range, so a direct call on a prepared series is checked
        // too.
        return Run(series, from, to, strategyFactory, settings, calendar, cache);
    }

    /// <summary>
    /// То же, но на готовом ряду — его можно построить один раз на много прогонов.
    /// Бары не копируются: каждая попытка берёт из ряда вырезку `Slice`.
    /// </summary>
    public static SegmentedRunResult Run(
        ContinuousSeries series, DateOnly from, DateOnly to,
        Func<SegmentContext, IBarStrategy> strategyFactory, RunSettings settings,
        SessionCalendar calendar = null, SegmentedRunCache cache = null)
    {
        if (to < from) throw new ArgumentException("Last date precedes first date");
        // The series and the settings must describe the same root; slices of one root's series
        // cannot be replayed under another's rules.
        if (series.Root != settings.Root)
            throw new ArgumentException($"Ряд {series.Root}, а прогон — {settings.Root}");
        // Runs the balance-rule check before any attempt, so an unsupported setup fails before
        // work is done.
        RefuseBalanceRules(settings);
        calendar ??= Instrument.IsCoin(settings.Root) ? new SessionCalendar() : SessionCalendar.ForRoot(settings.Root);
        var segments = new List<SegmentResult>();
        var skipped = new List<DateOnly>();
        var carriedPnl = 0m;
        var start = from;
        while (start <= to)
        {
            var first = series.Days.FirstOrDefault(
                d => d.Date >= start && d.Date <= to);
            if (first == null) break;
            // An unavailable day is recorded as skipped and the search resumes the next calendar
            // day; no segment or strategy is created for it.
            if (!first.Available) { skipped.Add(first.Date); start = first.Date.AddDays(1); continue; }

            // История — только до первого дня попытки, из неё же собирается прогрев.
            var warmFrom = WarmupStart(first.Date);
            // Warmup uses only days strictly before the attempt's first day, from 24 months before
            // that month, so a strategy never sees bars from its own attempt.
            var (warmed, warmedThrough) = cache != null
                ? cache.Warm(first.Date, () => LevelHistoryWarmup.Warm(
                    series.Days.Where(d => d.Date >= warmFrom && d.Date < first.Date), calendar))
                : LevelHistoryWarmup.Warm(
                    series.Days.Where(d => d.Date >= warmFrom && d.Date < first.Date), calendar);
            // The segment index is the count of recorded attempts, so skipped and stalled days do
            // not use up an index.
            var index = segments.Count;
            var strategy = strategyFactory(new SegmentContext(index, first.Date, warmed, warmedThrough));
            var margin = settings.Margin;
            // Realized profit or loss from all earlier attempts is added to the starting balance
            // of the next account; without a margin setting the engine starts from its defaults
            // and the carry is ignored.
            var engine = margin == null
                ? settings.NewEngine()
                : (settings with { Margin = margin with {
                    Balance = margin.Balance + carriedPnl } }).NewEngine();
            var result = RiskControlledReplay.Run(
                series.Slice(first.Date, to), strategy, settings.Instrument,
                new LucidFlex50kRisk(settings.Profile), engine,
                ClosedBarObservers.For(warmed, strategy),
                settings.DailyLossMode);
            var end = EndOf(result.Halt);
            var ended = result.AtDate ?? to;

            // Попытка прервалась данными, не обработав ни одного бара: день пропускаем
            // и начинаем со следующего — это не новый аккаунт и не нарушение.
            var stallEnd = end == AttemptEnd.InterruptedByData && result.FirstProcessedBarMs == null;
            // A data stall with no processed bar is not a new account: the day is skipped, and Max
            // keeps the next start past the attempt's first day even when the reported date is
            // earlier, so the loop cannot repeat the same day forever.
            if (stallEnd) { skipped.Add(ended); start = Max(ended, first.Date).AddDays(1); continue; }
            // A source break or an intraday gap still keeps the segment, but its date is also
            // listed as skipped.
            if (result.Halt is RunHalt.DataError or RunHalt.DataGap) skipped.Add(ended);

            var trades = TradeLedger.Build(
                result.Fills, result.DailyLocks, CostModel.From(engine), index,
                result.TradeWorstByEntry, result.TradePathsByEntry);
            // Срыв MLL после нарушения дневного в тот же день или на пути с
            // исследовательскими сделками не засчитывается как обычный срыв счёта.
            if (end == AttemptEnd.MaxLossBreached &&
                (result.MllAfterDllSameDay ||
                 trades.Any(t => t.IsResearch)))
                end = AttemptEnd.MaxLossAfterResearch;
            // A pass reached with any research trade on the path is not counted as an ordinary
            // pass.
            if (end == AttemptEnd.Passed && trades.Any(t => t.IsResearch))
                end = AttemptEnd.PassedOnResearchPath;
            segments.Add(new SegmentResult(
                index, first.Date, end, result, trades, warmedThrough));
            // Carried P&L accumulates every attempt's realized dollars, including losing ones,
            // so a breached account lowers the next balance.
            carriedPnl += result.RealizedDollars;

            // Only reaching the last date or a strategy failure ends the chain; breaches, passes,
            // unknown fills and data interruptions all start a new account the next day.
            if (end is AttemptEnd.ReachedEnd or AttemptEnd.StrategyError) break;
            // Следующая попытка — со следующего календарного дня.
            start = Max(ended, first.Date).AddDays(1);
        }
        // If no available day exists in the range, the result has no segments and only the skipped
        // dates.
        return new SegmentedRunResult(from, to, settings.DailyLossMode, segments, skipped);
    }

    // Сегментный прогон ведёт баланс счёта сам; для монет правила баланса (дневной и
    // общий лимит, цель, доля постоянства, трейлинг дневного) пока не поддерживаются —
    // такой прогон отклоняется.
    public static void RefuseBalanceRules(RunSettings settings)
    {
        // Only instruments on the always-open calendar are checked; every other calendar passes
        // through.
        if (settings.Instrument.Calendar != CalendarGroup.Crypto) return;
        var profile = settings.Profile;
        if (profile.DailyLossLimit != null || profile.MaxLossAmount != null ||
            profile.ProfitTarget != null || profile.ConsistencyShare != null ||
            settings.DailyLossMode == DailyLossMode.Strict)
            throw new ArgumentException(settings.Root + ": счёт с лимитами (дневной, общий, цель) " +
                "для монеты пока не считается — только без правил баланса " +
                "(Binance фьючерсы, пункт 4 плана)");
    }

    /// <summary>
    /// Any halt not listed, including new ones, is treated as a strategy error and ends the whole
    /// run.
    /// </summary>
    private static AttemptEnd EndOf(RunHalt halt) => halt switch
    {
        RunHalt.None => AttemptEnd.ReachedEnd,
        RunHalt.DataError or RunHalt.DataUnavailable or RunHalt.DataGap
            => AttemptEnd.InterruptedByData,
        RunHalt.RiskFillUnknown => AttemptEnd.RiskFillUnknown,
        RunHalt.MaxLossLimit => AttemptEnd.MaxLossBreached,
        RunHalt.ProfitTargetReached => AttemptEnd.Passed,
        _ => AttemptEnd.StrategyError,
    };

    /// <summary>
    /// Первый месяц календарной истории: раньше него прогрев не начинается.
    /// </summary>
    static readonly DateOnly FirstCalendarDate = new(2019, 12, 1);

    /// <summary>
    /// Начало прогрева: за 24 месяца до месяца даты, но не раньше начала календарной истории.
    /// </summary>
    public static DateOnly WarmupStart(DateOnly date) =>
        Max(new DateOnly(date.Year, date.Month, 1).AddMonths(-24), FirstCalendarDate);

    /// <summary>
    /// Latest of two dates; used to clamp warmup and to keep the next start moving forward.
    /// </summary>
    private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;
}
