/*
 * Turns the result of one replay run into a Markdown report in Russian. The single-input
 * ToMarkdown writes its sections in a fixed order: a header with period, parameters and costs,
 * then warnings, the main metrics table, worst days and the random-entry comparison. After that
 * comes either the account-layer section or the daily-limit rules and research sections, followed
 * by per-group breakdowns and the segment table. The two-input overload puts a
 * backtest-versus-forward table first and then appends both full single reports.
 * MonteCarloMarkdown builds a separate section on its own, and the money, R and percent helpers
 * format through one shared ru-RU culture.
 */
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Replay;

using System.Globalization;
using System.Text;

namespace FuturesTester.Statistics;

/// <summary>
/// Markdown-отчёт по одному прогону: издержки, предупреждения о данных, итог, разбивки,
/// случайная база. Числа не сравнивались с выпиской брокера — это сказано в самом отчёте.
/// </summary>
public static class StatisticsReport
{
    /// <summary>
    /// Shared culture for every explicit number format in the report, so decimals use a comma
    /// separator whatever the machine culture is; for example 12.5m printed with "0.00" becomes
    /// "12,50".
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Часть прогона на бэктесте: подбор параметров, настройка, отладка.</summary>
    public const string BacktestPart = "бэктест";

    /// <summary>
    /// Часть прогона на форвард-тесте: число видно только на днях, которые прогон застал
    /// вне данных бэктеста, и после фиксации правил.
    /// </summary>
    public const string ForwardPart = "форвард-тест";

    /// <summary>
    /// Builds the full report for one part, either backtest or forward. It reads the run details
    /// from input.Run and the aggregated metrics from input.Summary. Whether input.Account is null
    /// picks one of two report shapes: with no account layer the main table is titled as the result
    /// under account rules; with one, the table covers every strategy trade and the account is
    /// reported in its own section.
    /// </summary>
    public static string ToMarkdown(ReportInput input)
    {
        var run = input.Run;
        var s = input.Summary;
        var sb = new StringBuilder();

        sb.AppendLine($"# Статистика прогона: {input.Strategy} — {input.Part}").AppendLine();
        // An empty parameter set prints "нет" instead of calling Canonical. Any newlines in the
        // canonical form become semicolons, so the parameter list stays inside one Markdown
        // sentence.
        sb.AppendLine($"Период {run.From:yyyy-MM-dd} – {run.To:yyyy-MM-dd}. Параметры: "
            + (input.Parameters.Count == 0 ? "нет" : RunRegistry.Canonical(input.Parameters).Replace('\n', ';')) + ".");
        sb.AppendLine(
            $"Издержки: комиссия ${input.Settings.CommissionPerSide:0.00} за сторону, проскальзывание "
            + $"рыночных заявок {input.Settings.MarketSlippageTicks} тик, стопов {input.Settings.StopSlippageTicks} тик. "
            + "**Комиссия и проскальзывание не сверены с выпиской и тиками.**")
            .AppendLine();

        sb.AppendLine("## Предупреждения").AppendLine();
        // The insufficiency warning is written before any metrics, so a reader sees it above the
        // numbers it qualifies.
        if (!s.Sufficient)
            sb.AppendLine($"- **Данных недостаточно: {s.Trades} сделок, нужно не меньше {StatisticsSummary.MinimumTrades}. Выводов делать нельзя.**");
        // Forward status is found by comparing Part with the ForwardPart constant, so callers must
        // pass exactly that string for the forward warning to appear.
        if (input.Part == ForwardPart)
            sb.AppendLine("- **Форвард-тест:** правила и параметры выбраны на бэктесте. Если после этого отчёта их поменять, эти дни перестают быть форвардом — проверять придётся на новых.");
        // This line is emitted unconditionally, even when VariantsTried or ForwardViews is zero,
        // because the number of variants tried is context the reader always needs.
        sb.AppendLine($"- Проверено вариантов параметров этой стратегии: {input.VariantsTried}. "
                    + $"Форвард-тест этой стратегии смотрели: {input.ForwardViews} раз. Много вариантов — это подгонка, а не находка.");
        if (run.StoppedByStrategyError)
            sb.AppendLine("- **Прогон остановлен ошибкой стратегии, период обработан не весь.**");
        if (run.IncompleteTrades.Count > 0)
            sb.AppendLine($"- Незавершённых сделок на остановках: {run.IncompleteTrades.Count}; в показатели они не входят, их результат неизвестен.");
        if (run.AccountsWithUnknownEnd > 0)
            sb.AppendLine($"- Попыток с неопределённым исходом (`RiskFillUnknown`): {run.AccountsWithUnknownEnd}.");
        // Only daily-loss days flagged PathUncertain are counted here; AppendLucid marks the same
        // days "(возможно)" in its date list.
        var unsure = run.DailyLossDays.Count(x => x.PathUncertain);
        if (unsure > 0)
            sb.AppendLine($"- Дней достижения −$1,200, где порядок цен внутри минуты неизвестен (возможные, не доказанные): {unsure}.");
        // The Trades > 0 guard also protects the division below. For example, 3 stop-on-entry
        // trades out of 40 give 7.5, which prints as "7,5 %".
        if (s.Trades > 0)
            sb.AppendLine($"- Стоп сработал в минуте входа: {s.StopOnEntryMinuteTrades} из {s.Trades} "
                        + $"({Pct(100m * s.StopOnEntryMinuteTrades / s.Trades)}); минутная модель считает такие сделки пессимистично.");
        // Ambiguous missing-trade minutes are summed over all segments, because each segment keeps
        // its own replay result.
        var noTick = run.Segments.Sum(x => x.Run.AmbiguousMissingTradeMinutes);
        if (noTick > 0)
            sb.AppendLine($"- Минут без сделок, перенесённых при открытой позиции или заявке: {noTick} (без тиков нельзя исключить касание стопа или цели).");
        sb.AppendLine();

        // The heading and the following explanation are both chosen by whether an account layer is
        // present, so they always describe the same mode.
        sb.AppendLine(input.Account is null
            ? "## Итог по правилам счёта (главный результат)"
            : "## Стратегия: все её сделки (без правил баланса счёта, D-071)").AppendLine();
        sb.AppendLine(input.Account is null
            ? "Только завершённые сделки, которые счёт Lucid Flex разрешил бы. Исследовательские сделки после дневного лимита сюда не входят."
            : $"Стратегия прогнана без дневного лимита, слива и цели счёта (только время закрытия и потолок контрактов счёта «{input.Settings.Profile.Name}»); счёт сыгран поверх её сделок — раздел «Счёт» ниже.").AppendLine();
        sb.AppendLine("| Показатель | Значение |").AppendLine("|---|---|");
        Row(sb, "Сделок", s.Trades.ToString(Ru));
        Row(sb, "Торговых дней со сделками", s.TradingDays.ToString(Ru));
        Row(sb, "Прибыльных / убыточных / нулевых", $"{s.Wins} / {s.Losses} / {s.Flat}");
        Row(sb, "Доля прибыльных", Pct(s.WinRatePercent));
        Row(sb, "Результат, $ (после комиссий)", Usd(s.NetDollars));
        Row(sb, "Валовый результат / комиссии, $", $"{Usd(s.GrossDollars)} / {Usd(s.CommissionDollars)}");
        // The funding row appears only when the funding amount is non-zero, so runs without
        // funding get no empty row.
        if (s.FundingDollars != 0m)
            Row(sb, "Финансирование (монета), $", Usd(s.FundingDollars));
        Row(sb, "Ожидание на сделку, $", Usd(s.ExpectancyDollars));
        Row(sb, "Ожидание на сделку, R", R(s.ExpectancyR));
        // A null interval prints "недоступен" rather than a range; the comparison report uses a
        // dash for the same case.
        Row(sb, "95 % интервал для среднего R (перевыборка дней)",
            s.ExpectancyRInterval is { } ci ? $"{R(ci.Low)} … {R(ci.High)}" : "недоступен");
        // A null profit factor or a null average win or loss prints a dash instead of a number.
        Row(sb, "Profit factor", s.ProfitFactor is { } pf ? pf.ToString("0.00", Ru) : "—");
        Row(sb, "Средняя прибыль / убыток, R",
            $"{(s.AverageWinR is { } win ? R(win) : "—")} / {(s.AverageLossR is { } loss ? R(loss) : "—")}");
        Row(sb, "Максимальная просадка, $ / R", $"{Usd(s.MaxDrawdownDollars)} / {R(s.MaxDrawdownR)}");
        Row(sb, "Самая длинная серия убытков", s.LongestLosingStreak.ToString(Ru));
        sb.AppendLine();

        // Worst days are listed one per line with date, dollars, R and trade count, and the block
        // is skipped entirely when the list is empty.
        if (s.WorstDays.Count > 0)
        {
            sb.AppendLine($"Худшие дни:").AppendLine();
            foreach (var d in s.WorstDays)
                sb.AppendLine($"- {d.Date:yyyy-MM-dd}: {Usd(d.NetDollars)}, {R(d.NetR)} ({d.Trades} сделок)");
            sb.AppendLine();
        }

        // The random-entry section is written in both modes; AppendBaseline itself handles a
        // missing or empty baseline.
        AppendBaseline(sb, input.Baseline);
        // Exactly one branch runs. With an account layer only the account section is shown;
        // without one, the daily-limit rules section and the research-trades section are shown
        // instead.
        if (input.Account is { } account)
            AppendAccount(sb, account);
        else
        {
            AppendLucid(sb, run);
            AppendResearch(sb, run);
        }

        // Breakdowns are skipped when there are no trades, which avoids six tables with headers
        // and no rows. They always group run.AccountTrades, whichever mode the report is in.
        if (s.Trades > 0)
        {
            var rows = run.AccountTrades;
            sb.AppendLine("## Разбивки").AppendLine();
            Table(sb, "По годам", Breakdowns.ByYear(rows));
            Table(sb, "По месяцам", Breakdowns.ByMonth(rows));
            Table(sb, "По дням недели", Breakdowns.ByWeekday(rows));
            Table(sb, "По часу входа (Нью-Йорк)", Breakdowns.ByEntryHour(rows));
            Table(sb, "По сессии входа", Breakdowns.BySession(rows));
            Table(sb, "По стороне", Breakdowns.BySide(rows));
        }

        // The segment table comes last and is written even when there are no trades, because
        // segments record data stops and halts regardless of trading.
        AppendSegments(sb, run);
        return sb.ToString();
    }

    /// <summary>
    /// Сравнение бэктеста и форвард-теста рядом. Границу задавали дате, поэтому обе части
    /// относятся к одному набору правил: правки после просмотра форварда превращают его в
    /// бэктест, и отчёт об этом говорит.
    /// </summary>
    public static string ToMarkdown(ReportInput back, ReportInput forward, string split)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# Бэктест и форвард-тест: {back.Strategy}").AppendLine();
        sb.AppendLine($"Форвард: {split} периода. Бэктест {back.Run.From:yyyy-MM-dd} – {back.Run.To:yyyy-MM-dd}, "
                    + $"форвард-тест {forward.Run.From:yyyy-MM-dd} – {forward.Run.To:yyyy-MM-dd}. Параметры: "
                    + (back.Parameters.Count == 0 ? "нет" : RunRegistry.Canonical(back.Parameters).Replace('\n', ';')) + ".").AppendLine();
        sb.AppendLine("Правила и параметры выбираются на бэктесте; форвард-тест показывает те же правила на днях после него. "
                    + $"Ничего не спрятано, но каждый просмотр считается: форвард этой стратегии смотрели {forward.ForwardViews} раз (с этим). "
                    + "Правка правил после просмотра форварда превращает его в бэктест.").AppendLine();
        sb.AppendLine("| Показатель | Бэктест | Форвард-тест |").AppendLine("|---|---|---|");
        var b = back.Summary;
        var f = forward.Summary;
        Pair(sb, "Сделок", b.Trades.ToString(Ru), f.Trades.ToString(Ru));
        Pair(sb, "Доля прибыльных", Pct(b.WinRatePercent), Pct(f.WinRatePercent));
        Pair(sb, "Ожидание на сделку, R", R(b.ExpectancyR), R(f.ExpectancyR));
        Pair(sb, "95 % интервал для среднего R", Interval(b), Interval(f));
        Pair(sb, "Profit factor", b.ProfitFactor is { } pfB ? pfB.ToString("0.00", Ru) : "—",
             f.ProfitFactor is { } pfF ? pfF.ToString("0.00", Ru) : "—");
        Pair(sb, "Результат, $", Usd(b.NetDollars), Usd(f.NetDollars));
        Pair(sb, "Максимальная просадка, $", Usd(b.MaxDrawdownDollars), Usd(f.MaxDrawdownDollars));
        // The p-value cell shows a dash when the baseline is null or used no trades, the same
        // condition under which AppendBaseline prints "Не рассчитано".
        Pair(sb, "Случайный вход: p-значение",
             back.Baseline is { TradesUsed: > 0 } bb ? bb.PValue.ToString("0.000", Ru) : "—",
             forward.Baseline is { TradesUsed: > 0 } fb ? fb.PValue.ToString("0.000", Ru) : "—");
        // When a part has no account layer, the passed and breached counts fall back to the run's
        // exam and breach totals, so the row is filled in either mode.
        Pair(sb, "Счёт: сдано / слито",
             back.Account is { } backAccount ? $"{backAccount.Passed} / {backAccount.Breached}" : $"{back.Run.ExamsPassed} / {back.Run.AccountsBreached}",
             forward.Account is { } forwardAccount ? $"{forwardAccount.Passed} / {forwardAccount.Breached}" : $"{forward.Run.ExamsPassed} / {forward.Run.AccountsBreached}");
        // The net row is added only when both parts have an account layer; a mixed pair would
        // leave one cell without a comparable value.
        if (back.Account is { } accountB && forward.Account is { } accountF)
            Pair(sb, "Счёт: итог по всем попыткам, $", Usd(accountB.Net), Usd(accountF.Net));
        sb.AppendLine();
        // The warning appears if either side falls below the minimum trade count, because the
        // comparison is only as strong as its smaller part.
        if (!b.Sufficient || !f.Sufficient)
            sb.AppendLine($"**В одной из частей меньше {StatisticsSummary.MinimumTrades} сделок — сравнивать их нельзя.**").AppendLine();
        sb.AppendLine("Как читать: форвард заметно хуже бэктеста (ожидание R упало, интервал ушёл к нулю, p выросло) — правила подогнаны под историю. Похожие цифры — первый честный признак, что преимущество может быть настоящим.").AppendLine();
        sb.AppendLine("---").AppendLine();
        sb.Append(ToMarkdown(back));
        sb.AppendLine("---").AppendLine();
        sb.Append(ToMarkdown(forward));
        return sb.ToString();
    }

    /// <summary>
    /// Same interval formatting as the main table, but a missing interval becomes a dash so the
    /// comparison columns stay compact.
    /// </summary>
    private static string Interval(StatisticsSummary s) =>
        s.ExpectancyRInterval is { } ci ? $"{R(ci.Low)} … {R(ci.High)}" : "—";

    private static void Pair(StringBuilder sb, string name, string back, string forward) =>
        sb.AppendLine($"| {name} | {back} | {forward} |");

    /// <summary>
    /// Always writes the section heading. A null baseline or one with zero trades used gets a
    /// single "Не рассчитано" line instead of the explanation and table.
    /// </summary>
    private static void AppendBaseline(StringBuilder sb, RandomBaselineResult b)
    {
        sb.AppendLine("## Сравнение со случайным входом").AppendLine();
        if (b is null || b.TradesUsed == 0)
        {
            sb.AppendLine("Не рассчитано.").AppendLine();
            return;
        }
        sb.AppendLine("Каждая сделка заменялась случайной минутой того же дня и получаса Нью-Йорка, в ту же сторону, с теми же расстояниями до стопа и целей и теми же издержками. Выходы, которыми стратегия управляет сама (безубыток, выход по сигналу), случайный вход не повторяет. Сравнение условное: получас берётся по фактической минуте входа стратегии, поэтому случайный вход — не самостоятельная стратегия, которую можно запустить заранее. Случайные сделки берутся только из минут, которые основной прогон обработал, и не пересекают его остановку на данных.").AppendLine();
        sb.AppendLine("| Показатель | Значение |").AppendLine("|---|---|");
        Row(sb, "Повторов / сделок в сравнении / пропущено", $"{b.Simulations} / {b.TradesUsed} / {b.TradesSkipped}");
        Row(sb, "Средний R стратегии", R(b.StrategyMeanR));
        Row(sb, "Средний R случайного входа", R(b.BaselineMeanR));
        Row(sb, "Случайный вход: 5 % / медиана / 95 %", $"{R(b.BaselineP05)} / {R(b.BaselineP50)} / {R(b.BaselineP95)}");
        // The count of simulations at least as good as the strategy is shown next to the p-value,
        // so the reader can relate the p-value to this raw count.
        Row(sb, "Повторов, не хуже стратегии", $"{b.SimulationsAtLeastStrategy} из {b.Simulations}");
        Row(sb, "p-значение", b.PValue.ToString("0.000", Ru));
        sb.AppendLine();
        sb.AppendLine("Правило: не лучше случайного входа — преимущества нет. Малое p одно не доказывает преимущество: надо учесть число проверенных вариантов.").AppendLine();
    }

    private static void AppendAccount(StringBuilder sb, AccountLayerResult a)
    {
        // Formats an optional amount, printing the given fallback text when the profile has no
        // such limit.
        static string Opt(decimal? v, string none) => v is { } x ? Usd(x) : none;
        var p = a.Profile;
        sb.AppendLine($"## Счёт: {p.Name}").AppendLine();
        // The reference point of the max-loss floor (best day close or start) is appended only
        // when a max-loss amount exists; otherwise the text just says "нет".
        sb.AppendLine($"Старт {Usd(p.InitialBalance)}; дневной лимит {Opt(p.DailyLossLimit, "нет")}; "
                    + $"слив {Opt(p.MaxLossAmount, "нет")}{(p.MaxLossAmount is not null ? (p.TrailingMll ? " от лучшего закрытия дня" : " от старта") : "")}; "
                    + $"цель {Opt(p.ProfitTarget, "нет")}. "
                    + "Каждая сделка проиграна по её минутам, как строгий движок закрывает на лимите (D-072): на цене лимита дня "
                    + "или пола счёта, при гэпе — по открытию, с комиссией и проскальзыванием оставшихся контрактов; после лимита "
                    + "дня остальные сделки дня не сыграны; после слива попытка проиграна; позиция, открытая во время пропуска в данных "
                    + "без лимита до него, — итог неизвестен, попытка закрыта; новая попытка — со следующего дня со сделками. На пропуске "
                    + "в данных стратегия начинает заново, счёт продолжается.").AppendLine();
        // Passed and breached come from the layer result, while attempts that reached the end are
        // counted directly from Attempts by their End value.
        sb.AppendLine($"- Попыток: {a.Attempts.Count}; сдано {a.Passed}, слито {a.Breached}, дожили до конца {a.Attempts.Count(x => x.End == AttemptEnd.ReachedEnd)}.");
        sb.AppendLine($"- Итог по всем попыткам: {Usd(a.Net)}; дней с дневным лимитом: {a.DailyLimitDays}.");
        // Each fate is counted in its own pass over Trades, giving six separate counts. A trade
        // falls into one bucket only, because each trade has a single Fate.
        sb.AppendLine($"- Сделки: сыграно {a.Trades.Count(t => t.Fate == LayerFate.Taken)}, закрыто счётом на лимите дня {a.Trades.Count(t => t.Fate == LayerFate.CutAtDailyLimit)}, на сливе {a.Trades.Count(t => t.Fate == LayerFate.CutAtMaxLoss)}, "
                           + $"не сыграно после лимита дня {a.Trades.Count(t => t.Fate == LayerFate.Blocked)}, после конца попытки {a.Trades.Count(t => t.Fate == LayerFate.NotPlayed)}, итог неизвестен {a.Trades.Count(t => t.Fate == LayerFate.Unknown)}.");
        sb.AppendLine();
    }

    private static void AppendLucid(StringBuilder sb, SegmentedRunResult run)
    {
        sb.AppendLine("## Правила Lucid Flex 50K").AppendLine();
        // The wording follows the run's daily-loss mode; any mode other than Strict is described
        // as the research mode.
        sb.AppendLine(run.DailyLossMode == DailyLossMode.Strict
            ? "- Режим дневного лимита: **строгий** — при −$1,200 позиция закрывается по цене лимита (как стоп, с тиком проскальзывания), новых сделок до конца дня нет."
            : "- Режим дневного лимита: **исследовательский** — после −$1,200 стратегия торгует дальше, такие сделки идут отдельно (D-021/D-024).");
        // Exams passed on the research path are added as a separate, unconfirmed count, and only
        // when there is at least one.
        sb.AppendLine($"- Сдано экзаменов (цель ${3000m:0}, лучший день не больше {0.50m:P0} прибыли): {run.ExamsPassed}"
            + (run.ExamsPassedOnResearchPath > 0 ? $"; ещё {run.ExamsPassedOnResearchPath} — на исследовательском пути, не подтверждено." : "."));
        // Every segment counts as one exam attempt; segments whose End is InterruptedByData are
        // counted again as data stops.
        sb.AppendLine($"- Попыток экзамена (участков прогона): {run.Segments.Count}. Слив по MLL: {run.AccountsBreached}. "
                    + $"Неопределённый исход: {run.AccountsWithUnknownEnd}. Остановок из-за данных: {run.Segments.Count(x => x.End == AttemptEnd.InterruptedByData)}.");
        sb.AppendLine($"- Пробой MLL после исследовательских сделок: {run.AccountsBreachedOnResearchPath}. "
                    + "На реальном счёте эти входы после дневного лимита были бы запрещены, поэтому это не подтверждённый слив.");
        sb.AppendLine("- Баланс попытки включает исследовательские сделки (D-024): после них исход попытки — оценка исследовательского пути, а не точный результат счёта Lucid.");
        sb.AppendLine("- Попытка = участок между остановками; много коротких участков подряд (например, март 2020) — это остановки на данных, а не слитые счета.");
        sb.AppendLine($"- Дней достижения дневного лимита −$1,200 (нарушение личного правила): {run.DailyLossDays.Count}");
        // The dates are listed only when at least one daily-loss day exists, and uncertain-path
        // days carry a marker after the date.
        if (run.DailyLossDays.Count > 0)
            sb.AppendLine("  Даты: " + string.Join(", ", run.DailyLossDays.Select(d =>
                d.Date.ToString("yyyy-MM-dd") + (d.PathUncertain ? " (возможно)" : ""))));
        sb.AppendLine();
    }

    private static void AppendResearch(StringBuilder sb, SegmentedRunResult run)
    {
        sb.AppendLine("## Исследовательские сделки после дневного лимита").AppendLine();
        // An empty research list prints "Нет." and returns before any total is computed.
        if (run.ResearchTrades.Count == 0)
        {
            sb.AppendLine("Нет.").AppendLine();
            return;
        }
        var r = run.ResearchTrades;
        // The total is the sum of NetDollars over research trades only; the text states these
        // trades are excluded from the main result.
        sb.AppendLine($"{r.Count} сделок, {Usd(r.Sum(t => t.NetDollars))}. На реальном счёте Lucid такие входы запрещены, "
                    + "в основной итог они не входят.").AppendLine();
    }

    /// <summary>
    /// Writes one row per segment. The end column uses the segment's ProcessedThroughDate, so a
    /// segment that halted early shows where processing actually stopped, not a planned end.
    /// </summary>
    private static void AppendSegments(StringBuilder sb, SegmentedRunResult run)
    {
        sb.AppendLine("## Участки прогона").AppendLine();
        sb.AppendLine("| № | С | По | Исход | Остановка | Сделок |").AppendLine("|---|---|---|---|---|---|");
        foreach (var seg in run.Segments)
            sb.AppendLine($"| {seg.Index} | {seg.FirstDate:yyyy-MM-dd} | {seg.Run.ProcessedThroughDate:yyyy-MM-dd} "
                        + $"| {seg.End} | {seg.Run.Halt} | {seg.Trades.Count} |");
        sb.AppendLine();
        // At most the first 12 skipped dates are listed. For example, with 15 skipped dates the
        // line shows all 15 in the count, 12 dates, and then ", …".
        if (run.SkippedDates.Count > 0)
            sb.AppendLine($"Дней без прогона из-за недоступных данных: {run.SkippedDates.Count} "
                        + $"({string.Join(", ", run.SkippedDates.Take(12).Select(d => d.ToString("yyyy-MM-dd")))}"
                        + $"{(run.SkippedDates.Count > 12 ? ", …" : "")}).").AppendLine();
        // Opening-session gaps are collected across all segments, and only their total count is
        // reported.
        var gaps = run.Segments.SelectMany(x => x.Run.OpeningHistoryGaps).ToArray();
        if (gaps.Length > 0)
            sb.AppendLine($"Пропусков в начале сессии без позиции и заявок: {gaps.Length}.").AppendLine();
    }

    /// <summary>
    /// Renders one breakdown as a titled table, with rows in the order the Breakdowns method
    /// returned them.
    /// </summary>
    private static void Table(StringBuilder sb, string title, IReadOnlyList<BreakdownRow> rows)
    {
        sb.AppendLine($"### {title}").AppendLine();
        sb.AppendLine("| Группа | Сделок | Результат, $ | Ожидание, R | Доля прибыльных |").AppendLine("|---|---|---|---|---|");
        foreach (var r in rows)
            sb.AppendLine($"| {r.Key} | {r.Trades} | {Usd(r.NetDollars)} | {R(r.ExpectancyR)} | {Pct(r.WinRatePercent)} |");
        sb.AppendLine();
    }

    private static void Row(StringBuilder sb, string name, string value) =>
        sb.AppendLine($"| {name} | {value} |");

    /// <summary>
    /// Two decimals with the culture separator and a trailing dollar sign, for example -1200.5m
    /// prints as "-1200,50 $"; there is no thousands grouping.
    /// </summary>
    private static string Usd(decimal v) => v.ToString("0.00", Ru) + " $";

    /// <summary>
    /// R multiples are shown to three decimals, for example 0.25m prints as "0,250 R".
    /// </summary>
    private static string R(decimal v) => v.ToString("0.000", Ru) + " R";

    /// <summary>
    /// Shows at most one decimal and drops a trailing zero, for example 50m prints as "50 %" and
    /// 12.34m as "12,3 %".
    /// </summary>
    private static string Pct(decimal v) => v.ToString("0.#", Ru) + " %";

    // --- Монте-Карло ---

    /// <summary>
    /// Раздел отчёта с разбросом открытого испытания; пустая строка, если прогон
    /// без контуров испытания.
    /// </summary>
    public static string MonteCarloMarkdown(IReadOnlyList<TestPart> parts)
    {
        var withMc = parts.Where(p => p.MonteCarlo is not null).ToArray();
        if (withMc.Length == 0)
            return "";
        var sb = new StringBuilder();
        var first = withMc[0].MonteCarlo!;
        sb.AppendLine("## Монте-Карло (D-064)").AppendLine();
        sb.AppendLine($"{first.Simulations} попыток экзамена Lucid Flex 50K на днях этого прогона, взятых блоками по {first.BlockDays} дней подряд (с возвратом), "
                    + $"до {first.HorizonDays} торговых дней; день, дошедший до −$1 200, закрывается там. Сделки — в {first.Simulations} случайных порядках. "
                    + "Это разброс того, что мог дать порядок тех же дней и сделок, а не обещание: без преимущества стратегия его не получит.").AppendLine();
        sb.AppendLine("| Показатель | " + string.Join(" | ", withMc.Select(p => p.Name)) + " |");
        sb.AppendLine("|---|" + string.Concat(withMc.Select(_ => "---|")));
        // These local helpers hide the class-level Pct and Usd inside this method. Pct here takes
        // a 0–1 share as a double, so 0.4567 prints as "45,7 %"; Usd puts the dollar sign first
        // and rounds to whole dollars with culture grouping.
        static string Pct(double v) => (100d * v).ToString("0.0", Ru) + " %";
        static string Usd(decimal v) => "$" + v.ToString("N0", Ru);
        // The local Row captures sb and withMc and writes one cell per column by applying the
        // selector to each part's result.
        void Row(string name, Func<MonteCarloResult, string> value) =>
            sb.AppendLine($"| {name} | {string.Join(" | ", withMc.Select(p => value(p.MonteCarlo!)))} |");
        Row("Экзамен сдан", r => Pct(r.PassShare));
        Row("Слит по MLL", r => Pct(r.BreachShare));
        Row("Не решилось за горизонт", r => Pct(r.UndecidedShare));
        Row("Дней до сдачи (10 / 50 / 90 %)", r => Spread(r.DaysToPass));
        Row("Дней до слива (10 / 50 / 90 %)", r => Spread(r.DaysToBreach));
        Row("Попыток с днём −$1 200", r => Pct(r.AttemptsWithDailyLimit));
        Row("Дней с −$1 200 в истории", r => Pct(r.DailyLimitDayShare));
        Row("Макс. просадка: факт / медиана / 95 % / 99 %", r => $"{Usd(r.ActualMaxDrawdown)} / {Usd(r.Drawdown.P50)} / {Usd(r.Drawdown.P95)} / {Usd(r.Drawdown.P99)}");
        Row("Серия убытков: факт / медиана / 95 % / 99 %", r => $"{r.ActualLosingStreak} / {r.LosingStreak.P50} / {r.LosingStreak.P95} / {r.LosingStreak.P99}");
        return sb.ToString();
    }

    /// <summary>
    /// Turns a missing day spread into a dash, for example when no simulated attempt passed or
    /// breached, and otherwise prints the 10th, 50th and 90th percentiles separated by slashes.
    /// </summary>
    private static string Spread(DaySpread? d) => d is null ? "—" : $"{d.P10} / {d.P50} / {d.P90}";
}
