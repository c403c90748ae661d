using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Statistics;

/// <summary>
/// Часть пакетного прогона: имя, признак форварда, данные для отчёта и, если считалось,
/// Монте-Карло.
/// </summary>
public sealed record TestPart(string Name, bool Forward, ReportInput Report, MonteCarloResult? MonteCarlo = null);

/// <summary>
/// Результат одного прогона из пакета: стратегия, период, разбиение на части, сами части и
/// настройки прогона (<see cref="RunSettings"/>), по которым отчёт собирается без повторного прогона.
/// </summary>
public sealed record StrategyTestResult(
    StrategyDefinition Strategy,
    DateOnly From,
    DateOnly To,
    ForwardSplit? Split,
    SplitPeriods? Periods,
    IReadOnlyList<TestPart> Parts,
    RunSettings Settings);

/// <summary>
/// Прогнать стратегию не из консоли: прогон по сегментам, запись в реестр, статистика,
/// случайные входы и Монте-Карло. Результат — <see cref="StrategyTestResult"/>.
/// </summary>
public static partial class StrategyTestRunner
{
    /// <summary>
    /// These names are shown in reports, and the backtest name also decides what is marked
    /// Shown; changing that text changes what is counted as shown.
    /// </summary>
    public const string WholePart = "весь период";
    public const string BacktestPart = "бэктест";
    public const string ForwardPart = "форвард-тест";
    public const string FinalPart = "финальная проверка";

    /// <summary>
    /// Набор, по которому прогон попадает в реестр: параметры стратегии плюс явно выбранный режим.
    /// </summary>
    public static Dictionary<string, string> RunParameters(StrategyDefinition strategy, RunSettings settings)
    {
        // The copy keeps the shared strategy dictionary untouched; the mode is always added, so
        // strict and research runs of the same strategy record as different variants.
        var parameters = new Dictionary<string, string>(strategy.Parameters)
        {
            ["dll_mode"] = settings.DailyLossMode == DailyLossMode.Strict ? "strict" : "research",
        };

        // Values equal to the defaults (MNQ, the LucidFlex50k profile, no margin, no slippage) are
        // left out, so runs made with defaults keep the same parameter set; a key appears only
        // when the setting differs.
        if (settings.Root != "MNQ")
            parameters["root"] = settings.Root;
        if (settings.Profile.Canonical != AccountProfile.LucidFlex50k.Canonical)
            parameters["account"] = settings.Profile.Canonical;
        // Invariant culture keeps numbers like 1.5 written with a dot on any machine, so the same
        // setting always produces the same registry key.
        if (settings.Margin is { } m)
            parameters["leverage"] = m.Leverage.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (settings.SlippageRate is { } slippage)
            parameters["slippage_rate"] = slippage.ToString(System.Globalization.CultureInfo.InvariantCulture);

        return parameters;
    }

    public static StrategyTestResult Run(
        IReadOnlyDictionary<ContractSymbol, Bar[]> bars,
        StrategyDefinition strategy,
        DateOnly from,
        DateOnly to,
        string? forward,
        RunSettings settings,
        RunRegistry registry,
        int simulations,
        string codeVersion,
        bool includeFinal = false) =>
        Run(
            runOf: (f, t, raw) => SegmentedRunner.Run(bars, f, t, strategy.Factory, raw),
            seriesOf: (f, t) => new ContinuousSeries(settings.Root, f, t, bars, SessionCalendar.ForRoot(settings.Root)),
            strategy, from, to, forward, settings, registry, simulations, codeVersion, includeFinal);

    public static StrategyTestResult Run(
        ContinuousSeries series,
        StrategyDefinition strategy,
        DateOnly from,
        DateOnly to,
        string? forward,
        RunSettings settings,
        RunRegistry registry,
        int simulations,
        string codeVersion,
        bool includeFinal = false)
    {
        // Balance rules are refused up front on this path, before any part runs or is recorded.
        SegmentedRunner.RefuseBalanceRules(settings);
        return Run(
            runOf: (f, t, raw) => SegmentedRunner.Run(series, f, t, strategy.Factory, raw),
            seriesOf: (f, t) => series.Slice(f, t),
            strategy, from, to, forward, settings, registry, simulations, codeVersion, includeFinal);
    }

    /// <summary>
    /// Прогоняет одну часть: статистика, слой счёта, случайные входы (если есть сделки),
    /// запись в реестр — и данные для отчёта.
    /// </summary>
    private static ReportInput Tally(
        DateOnly partFrom,
        DateOnly partTo,
        bool isForward,
        string name,
        ref TallyContext context)
    {
        // The part is run with the raw settings and the same raw settings go to the random
        // baseline, so both are produced under the same settings.
        SegmentedRunResult result = context.RunOf(partFrom, partTo, context.Raw);
        // Statistics use only account trades, while the account layer replays all trades.
        var summary = StrategyStatistics.Compute(result.AccountTrades, 5);
        var layer = AccountLayer.Play(result.AllTrades, context.Settings.Profile, LayerCosts.Of(context.Settings));
        // With no trades the baseline is skipped and stays null; the fixed seed makes repeated
        // runs of the same part give the same baseline.
        var random = summary.Trades > 0
            ? RandomEntryBaseline.Run(result, context.SeriesOf(partFrom, partTo), context.Raw, context.Simulations, RandomEntryBaseline.DefaultSeed, true)
            : null;
        // Every part is recorded before the report is built, so the variant and forward-view
        // counts below already include this part.
        context.Registry.Record(new RunRecord(context.Strategy.Name, context.Parameters,
            partFrom, partTo, isForward, summary.Trades, summary.NetDollars, summary.ExpectancyR,
            context.CodeVersion,
            // Всё, кроме бэктеста, считается просмотренным.
            Shown: name != BacktestPart));
        // The counts are read per strategy name across the whole registry, not just for this run.
        return new ReportInput(context.Strategy.Name, context.Parameters,
            result, summary, random,
            context.Registry.VariantCount(context.Strategy.Name),
            context.Registry.ForwardViews(context.Strategy.Name), context.Settings, name, layer);
    }

    /// <summary>
    /// Общее для всех частей одного прогона.
    /// </summary>
    private readonly record struct TallyContext(
        Func<DateOnly, DateOnly, RunSettings, SegmentedRunResult> RunOf,
        RunSettings Raw,
        RunSettings Settings,
        Func<DateOnly, DateOnly, ContinuousSeries> SeriesOf,
        int Simulations,
        RunRegistry Registry,
        StrategyDefinition Strategy,
        Dictionary<string, string> Parameters,
        string CodeVersion);

    /// <summary>
    /// Монте-Карло над сделками части — только если есть сделки и сегменты.
    /// </summary>
    private static MonteCarloResult? MonteCarloOf(ReportInput r, ref TallyContext context)
    {
        // Zero trades or zero segments give null rather than a Monte Carlo over empty input; the
        // check mirrors the baseline rule in Tally.
        if (r.Summary.Trades == 0 || r.Run.Segments.Count == 0) return null;

        // Day layers come from the run's segments and the P&L series from account trades only;
        // costs and profile match those used by the account layer in Tally.
        return MonteCarlo.Run(
            MonteCarlo.LayerDaysOf(r.Run),
            r.Run.AccountTrades.Select(t => t.NetDollars).ToArray(),
            new MonteCarloOptions(2000, 31, 5, 250, context.Settings.Profile, LayerCosts.Of(context.Settings)));
    }
}
