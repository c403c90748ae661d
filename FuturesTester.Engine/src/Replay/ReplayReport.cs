/*
 * Turns a RunResult into a Russian-language Markdown report by reading its fields, without
 * changing them or recomputing any totals. A halted run gets an "incomplete run" paragraph before
 * the heading. The report then lists account-rule, after-DLL research and overall realized
 * dollars, followed by daily-loss violations, stops in the entry minute, untraded minutes and
 * opening gaps. Times are converted to New York time through TradingCalendar, and dollar amounts
 * use invariant two-decimal formatting.
 */
using System.Globalization;
using System.Text;
using FuturesTester.Data.Calendar;

namespace FuturesTester.Engine.Replay;

public static class ReplayReport
{
    public static string ToMarkdown(RunResult result)
    {
        var b = new StringBuilder();

        // The halt text is the enum name plus an optional suffix when MllAfterDllSameDay is set;
        // the "possible" wording is used only when Halt is RiskFillUnknown. For example, None with
        // the flag set renders as "None; MLL после DLL…".
        string halt = result.Halt.ToString()
            + (result.MllAfterDllSameDay
                ? result.Halt == RunHalt.RiskFillUnknown
                    ? "; возможный MLL после DLL в тот же день в исследовательском прогоне"
                    : "; MLL после DLL в тот же день в исследовательском прогоне"
                : "");
        if (result.Halt != RunHalt.None)
        {
            // The range is printed only when both the first and last bar times are present; if
            // either is null, the text says no bars were processed.
            string firstBar = result.FirstProcessedBarMs is { } first
                && result.LastProcessedBarMs is { } last
                    ? $"с {Ny(first)} по {Ny(last)}" : "нет обработанных баров";
            // The stop time falls back from the bar timestamp to the date, and then to "unknown".
            string lastTime = result.AtBarMs is { } mark
                ? Ny(mark) : result.AtDate?.ToString("yyyy-MM-dd") ?? "неизвестно";
            // The conservative estimate decides which parenthetical is shown: with it, the last
            // and worst prices and the dollar value are listed; without it, only the entry ticks
            // appear.
            string position = result.OpenPosition is null
                ? "открытая позиция отсутствует"
                : $"открытая позиция {result.OpenPosition.Side} ×{result.OpenPosition.Quantity} не закрыта "
                  + (result.OpenPosition.ConservativeUnrealizedDollars is { } u
                        ? $"(вход {result.OpenPosition.EntryPriceTicks} тиков, последняя цена {result.OpenPosition.LastPriceTicks} тиков, "
                          + $"худшая цена последнего бара {result.OpenPosition.WorstPriceTicks} тиков, "
                          + $"консервативная оценка {Usd(u)} USD)"
                        : $"(вход {result.OpenPosition.EntryPriceTicks} тиков; нет проверенного последнего бара для оценки)");
            b.AppendLine($"Прогон неполный: обработано {firstBar}, остановка {halt} в {lastTime}; "
                + $"{position}; итог не окончательный.");
        }
        b.AppendLine("# Результат прогона");
        b.AppendLine();
        b.AppendLine($"Остановка: {halt}");
        if (result.HaltDetails is not null)
        {
            b.AppendLine($"Причина ошибки данных: {result.HaltDetails}");
        }
        // These three dollar figures are printed straight from RunResult; this method neither sums
        // nor reconciles them.
        b.AppendLine("По правилам счёта: " + Usd(result.AccountRuleDollars)
            + " USD (исполненные сделки по заявкам, поданным до DLL; с комиссиями).");
        b.AppendLine($"Исследовательские сделки после DLL: {result.ResearchAfterDllTradeCount}, "
            + "результат " + SignedUsd(result.ResearchAfterDllDollars) + " USD (с комиссиями).");
        b.AppendLine("Все исполненные сделки вместе: " + Usd(result.RealizedDollars) + " USD.");
        if (result.ResearchAfterDllTradeCount > 0)
        {
            b.AppendLine("Результат по правилам счёта — сумма допустимых сделок в исследовательском "
                + "прогоне, не отдельный повторный прогон стратегии без сделок после DLL.");
        }
        // The combined line adds realized and conservative unrealized dollars, for example 500.00
        // + (−120.50) = 379.50.
        if (result.OpenPosition?.ConservativeUnrealizedDollars is { } unrealized)
        {
            b.AppendLine("Консервативная оценка с открытой позицией: "
                + Usd(result.RealizedDollars + unrealized)
                + " USD (без комиссии и проскальзывания будущего выхода; не окончательная).");
        }
        b.AppendLine();

        b.AppendLine($"## Нарушения дневного лимита: {result.DailyLossViolationCount}");
        // The wording depends on the counts. If every violation is path-uncertain (2 of 2), it
        // says the limit "could" have been reached; if any violation is certain (1 of 2), it says
        // the limit was reached; with no violation, it says none were found.
        b.AppendLine(result.StrategyRuleViolated
            ? (result.PathUncertainDailyLossViolationCount == result.DailyLossViolationCount
                ? "По минутным барам стратегия могла нарушить правило Игоря: дневной убыток мог достичь −$1,200."
                : "Стратегия достигла дневного лимита −$1,200 хотя бы в один день; возможные случаи отмечены отдельно.")
            : "На обработанном участке нарушений дневного лимита не обнаружено.");
        if (result.StrategyRuleViolated)
        {
            b.AppendLine("Даты: " + string.Join(", ",
                result.DailyLossViolationDates.Select(d => d.ToString("yyyy-MM-dd"))));
            b.AppendLine("После DLL стратегия продолжает торговать для исследования преимущества; "
                + "новые сделки после этого порога недоступны на указанном счёте Lucid.");
        }
        // This line is printed whenever the count is positive, independently of the
        // StrategyRuleViolated check above.
        if (result.PathUncertainDailyLossViolationCount > 0)
        {
            b.AppendLine($"Из них по неоднозначной минутной свече (консервативно): {result.PathUncertainDailyLossViolationCount}.");
        }
        b.AppendLine();

        // The "0.##" format drops trailing zeros, so 12.50 prints as 12.5 and 10 prints as 10.
        b.AppendLine($"Стоп в минуте входа: {result.StopOnEntryBarCount} из {result.EntryTradeCount} сделок "
            + $"({result.StopOnEntryBarPercent:0.##}%).");
        b.AppendLine($"Минут без сделок, перенесённых без исполнения: {result.MissingTradeMinutes}.");
        b.AppendLine($"Из них при открытой позиции или заявке: {result.AmbiguousMissingTradeMinutes} "
            + "(неоднозначные: без тиков нельзя исключить касание стопа или цели).");
        if (result.OpeningHistoryGaps.Count > 0)
        {
            b.AppendLine("Пропуски истории в начале сессии без позиции и заявок:");
            foreach (var gap in result.OpeningHistoryGaps)
            {
                b.AppendLine($"- {gap.Date:yyyy-MM-dd}: {gap.MissingMinutes} минут");
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// Converts UTC milliseconds to New York local time at minute precision.
    /// </summary>
    private static string Ny(long utcMs) => TradingCalendar.ToNewYork(utcMs).ToString("yyyy-MM-dd HH:mm") + " NY";

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the host locale is.
    /// </summary>
    private static string Usd(decimal dollars) => dollars.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only positive values get "+": 15 gives "+15.00", 0 gives "0.00" and −3 gives "-3.00".
    /// </summary>
    private static string SignedUsd(decimal dollars)
        => (dollars > 0 ? "+" : "") + Usd(dollars);
}
