/*
 * Produces a research table of box trap moves. Build loads contract bars, stitches them into a
 * continuous series and wraps that in an RTH minute tape. It then runs TrapResearch on the 5, 15
 * and 60 minute timeframes and marks each row as backtest or forward. Run writes every row to a
 * CSV in the research folder and a Markdown summary to the reports folder; the summary aggregates
 * backtest rows only. TrapTradesCommand calls Build and ResearchFolder as well, and uses the
 * returned tape.
 */
using System.Diagnostics;
using System.Globalization;
using FuturesTester.Data.Import;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;

namespace FuturesTester.Cli;

/// <summary>
/// Исследовательский отчёт: все движения «вынос и возврат» боксов
/// с признаками и исходом.
///
/// <para>
/// Запуск ничего не меняет — только читает данные и считает; пишет таблицу CSV
/// в папку research и отчёт в папку отчётов.
/// </para>
/// </summary>
internal static class TrapsCommand
{
    /// <summary>
    /// The ru-RU culture formats the averages and shares with a comma decimal separator, in line
    /// with the Russian text of the report.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static int Run(Options opts, Data.Instruments.Instrument instrument, Stopwatch sw)
    {
        var (traps, split, _) = Build(opts, opts.Root);

        var folder = ResearchFolder(opts);
        var csvPath = Path.Combine(folder, $"traps-{opts.Root}.csv");
        // The CSV holds both parts; hiding the forward rows happens only in the Markdown report.
        File.WriteAllText(csvPath, TrapResearch.Csv(traps));

        Directory.CreateDirectory(opts.ReportsRoot);
        var reportPath = Path.Combine(opts.ReportsRoot, $"traps-{opts.Root}.md");
        File.WriteAllText(reportPath, Report(opts.Root, traps, split, csvPath));

        // The total counts every row, while the two bracketed counts include only rows whose Part
        // is exactly "backtest" or "forward".
        Console.WriteLine($"{traps.Count} traps ({traps.Count(r => r.Part == "backtest")} backtest, " +
                          $"{traps.Count(r => r.Part == "forward")} forward) " +
                          $"in {sw.Elapsed.TotalSeconds:F0} s: {csvPath}; report {reportPath}");
        return 0;
    }

    internal static (List<TrapRow> Rows, SplitPeriods Split, MinuteTape Tape) Build(Options opts, string root)
    {
        var calendar = SessionCalendar.ForRoot(root);
        var store = new DataStore(opts.DataRoot);
        var barsByContract = ContractBarSource.Load(store, root);
        // The series starts at a fixed date set in code rather than at opts.From, so the research
        // always covers the same early history up to To.
        var continuous = new ContinuousSeries(root, new DateOnly(2019, 12, 1), opts.To, barsByContract, calendar);
        var tape = new MinuteTape(continuous, RthWindow.ForRoot(root));
        var instrument = Data.Instruments.Instrument.ByRoot(root);
        var rows = TrapResearch.Run(tape, continuous, instrument, calendar, [5, 15, 60], 0.50m);
        // The split spans from the first row's trading date to To; with no rows at all, From is
        // used instead.
        var firstDate = rows.Count > 0 ? rows[0].TradingDate : opts.From;
        // When no forward option is given, the split defaults to "1/3".
        var split = TrapResearch.MarkParts(rows, firstDate, opts.To, opts.Forward ?? "1/3");
        return (rows, split, tape);
    }

    /// <summary>
    /// Папка research рядом с реестром запусков; создаётся, если её ещё нет.
    /// </summary>
    internal static string ResearchFolder(Options opts)
    {
        // The research folder sits next to the run registry file, so both share one data root.
        var folder = Path.Combine(
            Path.GetDirectoryName(RunRegistry.DefaultPath(opts.DataRoot))!, "research");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string Report(string root, IReadOnlyList<TrapRow> rows, SplitPeriods split, string csv)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Ловушки боксов {root}: таблица признаков (D-058)").AppendLine();
        sb.AppendLine($"Бэктест {split.BackFrom:yyyy-MM-dd} – {split.BackTo:yyyy-MM-dd}; форвард-тест " +
                      $"{split.ForwardFrom:yyyy-MM-dd} – {split.ForwardTo:yyyy-MM-dd} — **закрыт**: " +
                      $"{rows.Count(r => r.Part == "forward")} ловушек посчитаны, но не показаны и в поиск не идут. " +
                      $"Таблица: `{csv}`.").AppendLine();
        sb.AppendLine("Сделка «против ловушки»: вынос вверх — продажа, вниз — покупка; вход по открытию "
                      + "следующей минуты на тик хуже, стоп на тик за дальней тенью выноса, цели 1R, 2R, 3R и "
                      + "противоположный край бокса, выход в 16:45 Нью-Йорка; R после комиссии и проскальзывания. "
                      + "Это **базовая частота без отбора** — не стратегия, а точка отсчёта: найденные правила "
                      + "должны быть заметно лучше неё.").AppendLine();
        sb.AppendLine("| ТФ | Сторона | Ловушек | Сделка возможна | Ср. R: край | Ср. R: 1R | Ср. R: 2R | Ср. R: 3R | Доля > 0: 1R |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
        // Only backtest rows are aggregated, one table row per (timeframe, side) pair, ordered by
        // timeframe and then by the side string.
        foreach (var group in rows.Where(r => r.Part == "backtest")
                     .GroupBy(r => (r.Tf, r.Side)).OrderBy(g => g.Key.Tf).ThenBy(g => g.Key.Side))
        {
            var valid = group.Where(r => r.Outcome.Valid).ToList();
            // Mean averages the non-null values for one target and appends their count. For
            // example, 0.5, -1 and 1.3 give "0,267 (3)"; with no values it gives "—".
            string Mean(Func<TradeOutcome, double?> pick)
            {
                var values = valid.Select(r => pick(r.Outcome)).OfType<double>().ToList();
                return values.Count == 0 ? "—" : $"{values.Average().ToString("0.000", Ru)} ({values.Count})";
            }
            // The last column is the share of positive 1R results: for example, 3 of 8 gives "37,5
            // %", and an empty list gives "—".
            var r1 = valid.Select(r => r.Outcome.R1).OfType<double>().ToList();
            // Timeframe 60 is labelled "M60 (H1)". Any side other than "up" is shown as a down
            // move followed by a buy.
            sb.AppendLine($"| M{(group.Key.Tf == 60 ? "60 (H1)" : group.Key.Tf.ToString())} | " +
                          $"{(group.Key.Side == "up" ? "вверх → продажа" : "вниз → покупка")} | " +
                          $"{group.Count()} | {valid.Count} | {Mean(o => o.REdge)} | {Mean(o => o.R1)} | " +
                          $"{Mean(o => o.R2)} | {Mean(o => o.R3)} | " +
                          $"{(r1.Count == 0 ? "—" : (100.0 * r1.Count(x => x > 0) / r1.Count).ToString("0.0", Ru) + " %")} |");
        }
        // This paragraph is fixed text describing the CSV feature columns; it is not generated
        // from the rows.
        sb.AppendLine().AppendLine("Признаки в таблице: высота бокса и ATR, касания, длина и глубина выноса, "
                                   + "ATR к среднему, цепочка ловушек (предыдущая сторона, через сколько свечей, "
                                   + "сколько смен стороны подряд), выносы и последние ловушки старших таймфреймов, "
                                   + "ближайшие непробитые уровни сверху и снизу и сколько уровней вынос прошёл, "
                                   + "медианы дня/недели/месяца и VWAP, POC и зона стоимости дня, час и сессия по "
                                   + "Нью-Йорку, день недели.");
        return sb.ToString();
    }
}
