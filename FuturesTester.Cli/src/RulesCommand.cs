/*
 * Searches for rules for trading against traps on one futures root and writes the results both as
 * a CSV and as a Markdown report in Russian. Run builds trap rows for the chosen root and for a
 * second root, keeps only their backtest part, and runs RuleSearch twice with identical settings
 * except the maximum number of conditions (1, then 3). Both passes share the second root's
 * backtest as an out-of-instrument check. Forward-test rows are only counted for the report and
 * never reach the search. Report and Table render the results through the formatting helpers, and
 * the Names and Values maps turn feature keys into readable labels.
 */
using System.Diagnostics;
using FuturesTester.Statistics;
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;

namespace FuturesTester.Cli;

/// <summary>
/// Правила открытия сделок против ловушек.
/// Перебираются одно условие и до трёх условий, правила выбираются по t на поиске и
/// сравниваются с порогом, который тот же перебор находит на перемешанных исходах.
/// Правило годится только если t прошёл порог
/// случайности и оно в плюсе на проверочном участке. Форвард-тест закрыт, не читается.
/// </summary>
internal static class RulesCommand
{
    /// <summary>
    /// Used for report numbers, so they get Russian separators (decimal comma). Csv deliberately
    /// uses the invariant culture instead, so that its comma-delimited columns stay intact.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Feature key to label; Words falls back to the raw key for any feature that is not listed
    /// here.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["box_height_atr"] = "высота бокса (ATR)",
        ["box_bars"] = "свечей в боксе",
        ["touches_run_edge"] = "касаний края, где был вынос",
        ["touches_target_edge"] = "касаний противоположного края",
        ["run_bars"] = "свечей выноса",
        ["run_depth"] = "глубина выноса (доли бокса)",
        ["atr_ratio"] = "ATR к среднему",
        ["bars_since_prev"] = "свечей с прошлой ловушки",
        ["alternations"] = "смен стороны ловушек подряд",
        ["levels_swept"] = "уровней пройдено выносом",
        ["level_ahead_atr"] = "до уровня по ходу сделки (ATR)",
        ["level_behind_atr"] = "до уровня за спиной (ATR)",
        ["median_day_ahead"] = "медиана дня по ходу сделки (ATR)",
        ["median_week_ahead"] = "медиана недели по ходу сделки (ATR)",
        ["median_month_ahead"] = "медиана месяца по ходу сделки (ATR)",
        ["vwap_ahead"] = "VWAP по ходу сделки (ATR)",
        ["poc_ahead"] = "POC дня по ходу сделки (ATR)",
        ["session_minute"] = "время Нью-Йорка",
        ["prev_trap"] = "прошлая ловушка",
        ["h15_run"] = "вынос на M15 сейчас",
        ["h60_run"] = "вынос на H1 сейчас",
        ["h15_last"] = "последняя ловушка M15",
        ["h60_last"] = "последняя ловушка H1",
        ["value_area"] = "зона стоимости дня",
        ["session"] = "сессия",
        ["weekday"] = "день недели",
    };

    /// <summary>
    /// Categorical condition values to labels; an unlisted value, such as a Saturday, is printed as
    /// is.
    /// </summary>
    private static readonly Dictionary<string, string> Values = new()
    {
        ["same"] = "в ту же сторону",
        ["opposite"] = "в обратную сторону",
        ["none"] = "нет",
        ["ahead"] = "по ходу сделки",
        ["behind"] = "позади",
        ["inside"] = "цена внутри",
        ["Asia"] = "Азия",
        ["Europe"] = "Европа",
        ["US"] = "США",
        ["Monday"] = "понедельник",
        ["Tuesday"] = "вторник",
        ["Wednesday"] = "среда",
        ["Thursday"] = "четверг",
        ["Friday"] = "пятница",
        ["Sunday"] = "воскресенье",
    };

    /// <summary>
    /// Order is build, search, CSV, report, console summary; the CSV path must exist before Report
    /// because the report quotes it. Always returns 0.
    /// </summary>
    public static int Run(Options opts, Stopwatch sw)
    {
        // Only MGC is checked against MNQ; every other root, for example MNQ or ES, is checked
        // against MGC.
        var other = opts.Root == "MGC" ? "MNQ" : "MGC";

        // all still holds forward rows, which are used only for the trap count in the report.
        // split carries the forward-test dates shown there.
        var (all, split, _) = TrapsCommand.Build(opts, opts.Root);
        // Only the backtest part is searched; RuleSearch itself divides it into search and check
        // periods (see Result.Split).
        var backtest = all.Where(r => r.Part == "backtest").ToList();

        // Проверка на другом инструменте — теми же правилами на его бэктесте.
        var otherBacktest = TrapsCommand.Build(opts, other).Rows.Where(r => r.Part == "backtest").ToList();

        // Два прохода: одно условие и до трёх условий.
        var options = new[] { 1, 3 }.Select(n => new RuleSearchOptions(200, 40, 15, 100, 20, 58, "1/3", n)).ToArray();
        // Each pass keeps its options beside its result, because Report reads labels and limits
        // from the options.
        var passes = options.Select(o => (o, RuleSearch.Run(backtest, o, otherBacktest))).ToArray();

        // The CSV goes to the research folder, which is not created here. The Markdown goes to
        // ReportsRoot, which is created just below.
        var path = Path.Combine(TrapsCommand.ResearchFolder(opts), $"rules-{opts.Root}.csv");
        // Pass order matters: Csv labels pass index 0 as one condition and every later pass as
        // three.
        File.WriteAllText(path, Csv(passes.Select(p => p.Item2).ToArray()));

        Directory.CreateDirectory(opts.ReportsRoot);
        var report = Path.Combine(opts.ReportsRoot, $"rules-{opts.Root}.md");
        // Only the number of forward traps is passed, so the report can show that part as closed.
        File.WriteAllText(report, Report(opts.Root, other, passes, split, all.Count(r => r.Part == "forward"), path));

        foreach (var (searchOptions, result) in passes)
        {
            // Counts nest: rules that beat chance, and of those, the rules that also hold on the
            // check period.
            Console.WriteLine($"up to {searchOptions.MaxConditions} conditions: " +
                              $"{result.Variants} rules scored, chance threshold t {result.Threshold:F2}, " +
                              $"{result.Rules.Count(r => r.BeatsChance)} beat chance, " +
                              $"{result.Rules.Count(r => r.BeatsChance && r.HoldsOnCheck)} hold on the check");
        }

        // The stopwatch is started by the caller, so this time also covers building the rows for
        // both roots.
        Console.WriteLine($"in {sw.Elapsed.TotalSeconds:F0} s: {report}");
        return 0;
    }

    // ---- отчёт -----------------------------------------------------------

    private static string Report(string root, string otherRoot,
        (RuleSearchOptions Options, RuleSearchResult Result)[] passes, SplitPeriods forward,
        int forwardTraps, string csv)
    {
        // The search and check dates are taken from the first pass only; both passes search the
        // same rows.
        var split = passes[0].Result.Split;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Поиск правил по ловушкам {root} (D-058, этап 2)").AppendLine();

        sb.AppendLine("| Часть | Даты | Что с ней делали |");
        sb.AppendLine("|---|---|---|");
        sb.AppendLine($"| Поиск | {split.BackFrom:dd.MM.yyyy} – {split.BackTo:dd.MM.yyyy} | перебор правил |");
        sb.AppendLine($"| Проверка | {split.ForwardFrom:dd.MM.yyyy} – {split.ForwardTo:dd.MM.yyyy} | правила проверены, в поиске не участвовала |");
        sb.AppendLine($"| Форвард-тест | {forward.ForwardFrom:dd.MM.yyyy} – {forward.ForwardTo:dd.MM.yyyy} | **закрыт** ({forwardTraps} ловушек), не читался |");
        sb.AppendLine($"| {otherRoot} | бэктест {otherRoot} | те же правила с теми же порогами |").AppendLine();

        // One value column per pass, in pass order; Line below fills its cells in that same order.
        sb.AppendLine("| Показатель | " + string.Join(" | ",
            passes.Select(p => p.Options.MaxConditions == 1 ? "Одно условие" : $"До {p.Options.MaxConditions} условий")) + " |");
        sb.AppendLine("|---|" + string.Concat(passes.Select(_ => "---|")));
        // Writes one metric row by applying value to each pass's result.
        void Line(string name, Func<RuleSearchResult, string> value) =>
            sb.AppendLine($"| {name} | {string.Join(" | ", passes.Select(p => value(p.Result)))} |");

        Line("Проверено правил (группы × цели)",
            r => r.Variants.ToString("N0", Ru));
        // Median by sorting and taking index Count/2; with 100 permutation maxima this is the 51st
        // smallest value.
        Line($"Порог случайности: t, который тот же перебор находит на перемешанных исходах " +
             $"(95 % из {passes[0].Options.Permutations})",
            r => N(r.Threshold, "0.00") + " (медиана " + N(r.ChanceMax.OrderBy(v => v).ElementAt(r.ChanceMax.Count / 2), "0.00") + ")");
        Line("Правил выше порога на поиске",
            r => r.Rules.Count(x => x.BeatsChance).ToString());
        Line($"Из них в плюсе на проверке (≥ {passes[0].Options.MinCheckTrades} сделок)",
            r => r.Rules.Count(x => x.BeatsChance && x.HoldsOnCheck).ToString());
        // The second root must give at least 15 trades and a positive mean R. This threshold is
        // fixed here, not taken from the options.
        Line("Из них в плюсе и на " + otherRoot + " (≥ 15 сделок)",
            r => r.Rules.Count(x => x.BeatsChance && x.HoldsOnCheck && x.Other is { Trades: >= 15 } s && s.MeanR > 0).ToString());
        sb.AppendLine();

        sb.AppendLine("Сделка — против ловушки (D-058): вход по открытию следующей минуты на тик хуже, " +
                      "стоп на тик за тенью выноса, R после издержек. t — средний R, делённый на его ошибку: " +
                      "чем больше, тем меньше похоже на случай. Правило проходит, если его t на поиске выше " +
                      "порога случайности и на проверке оно в плюсе. Сделки одного правила иногда идут " +
                      "одновременно — итог ещё нужно прогнать как стратегию одной позицией.").AppendLine();

        foreach (var (options, result) in passes)
        {
            var label = options.MaxConditions == 1 ? "одно условие" : $"до {options.MaxConditions} условий";
            // Up to 30 rules, in the order RuleSearch returned them.
            var passed = result.Rules.Where(r => r.BeatsChance && r.HoldsOnCheck).Take(30).ToList();

            sb.AppendLine(passed.Count > 0
                ? $"## Прошли отсев ({label})"
                : $"## Ни одно правило не прошло отсев ({label})").AppendLine();
            if (passed.Count > 0)
            {
                Table(sb, passed, otherRoot);
                sb.AppendLine();
            }

            sb.AppendLine($"## Лучшие по t на поиске ({label}, для сравнения, без отсева)").AppendLine();
            // The first 12 rules regardless of the filter, so they can be compared with the rules
            // that passed.
            Table(sb, result.Rules.Take(12).ToList(), otherRoot);
            sb.AppendLine();
        }

        sb.AppendLine("## Все ловушки без правила (точка отсчёта)").AppendLine();
        sb.AppendLine($"| ТФ | Ловушки | Цель | Поиск: сделок | ср. R | Проверка: сделок | ср. R |");
        sb.AppendLine("|---|---|---|---|---|---|---|");
        // Baselines come from the first pass only; they do not depend on the number of conditions.
        foreach (var b in passes[0].Result.Baselines)
            sb.AppendLine($"| {Tf(b.Tf)} | {Side(b.Side)} | {b.Target} | {b.Search.Trades} | {N(b.Search.MeanR, "0.000")} | {b.Check.Trades} | {N(b.Check.MeanR, "0.000")} |");

        sb.AppendLine().AppendLine($"Все сохранённые правила (по {passes[0].Options.Keep} лучших на группу и цель в каждом проходе): `{csv}`.");
        return sb.ToString();
    }

    private static void Table(System.Text.StringBuilder sb, IReadOnlyList<FoundRule> rules, string otherRoot)
    {
        sb.AppendLine($"| ТФ | Ловушки | Цель | Правило | Поиск: сделок | ср. R | t | в плюс | лет в плюс | Проверка: сделок | ср. R | {otherRoot}: сделок | ср. R |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|");
        // Conditions are joined with "и" (and). The mean R of the whole group is shown next to the
        // rule's own mean. A rule with no second-root result gets an empty trade cell and a dash
        // for its mean.
        foreach (var r in rules)
            sb.AppendLine($"| {Tf(r.Tf)} | {Side(r.Side)} | {r.Target} | {string.Join(" и ", r.Conditions.Select(Words))} | " +
                          $"{r.Search.Trades} | {N(r.Search.MeanR, "0.000")} (все: {N(r.Group.MeanR, "0.000")}) | " +
                          $"{N(r.Search.TStat, "0.00")} | {N(r.Search.WinShare * 100, "0")} % | " +
                          $"{N(r.PositiveYears * 100, "0")} % | " +
                          $"{r.Check.Trades} | {N(r.Check.MeanR, "0.000")} | " +
                          $"{r.Other?.Trades} | {N(r.Other?.MeanR ?? double.NaN, "0.000")} |");
    }

    /// <summary>
    /// Any non-finite value (NaN or infinity) becomes a dash instead of a symbol.
    /// </summary>
    private static string N(double v, string format) =>
        double.IsFinite(v) ? v.ToString(format, Ru) : "—";

    /// <summary>
    /// 60 minutes is shown as H1 and any other value as M plus the minutes, e.g. 15 → M15.
    /// </summary>
    private static string Tf(int tf) => tf == 60 ? "H1" : $"M{tf}";

    /// <summary>
    /// Trades go against the trap: a run up means selling, a run down means buying, and any other
    /// value means both sides.
    /// </summary>
    private static string Side(string side) => side switch
    {
        "up" => "вверх → продажа",
        "down" => "вниз → покупка",
        _ => "обе",
    };

    private static string Words(RuleCondition c)
    {
        var name = Names.GetValueOrDefault(c.Feature, c.Feature);
        // A categorical condition compares with a fixed value, so it has no threshold and no
        // operator.
        if (c.Value is not null) return name + " — " + Values.GetValueOrDefault(c.Value, c.Value);

        // session_minute counts minutes from 18:00 (1080), wrapping at 1440. Threshold 390 gives
        // 1470 % 1440 = 30, shown as 00:30; 600 gives 04:00. The threshold is truncated to a whole
        // minute.
        var value = c.Feature == "session_minute"
            ? TimeOnly.FromTimeSpan(TimeSpan.FromMinutes((1080 + (int)c.Threshold) % 1440)).ToString("HH:mm")
            : N(c.Threshold, "0.##");
        // The "<=" operator reads as "до"/"≤"; any other operator reads as "после"/">".
        var word = c.Feature == "session_minute" ? (c.Op == "<=" ? "до" : "после") : (c.Op == "<=" ? "≤" : ">");
        return $"{name} {word} {value}";
    }

    /// <summary>
    /// One row per stored rule of each pass, with a header line first. Numbers use invariant
    /// formatting with up to four decimals, and non-finite values become empty fields.
    /// </summary>
    private static string Csv(RuleSearchResult[] results)
    {
        string F(double v) => double.IsFinite(v) ? v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : "";
        var sb = new System.Text.StringBuilder(
            "conditions_max,tf,side,target,rule,search_trades,search_mean_r,search_t,search_win,positive_years," +
            "group_mean_r,check_trades,check_mean_r,check_t,other_trades,other_mean_r,beats_chance,holds_on_check\n");
        // The pass index supplies conditions_max, which relies on Run passing the one-condition
        // pass first.
        foreach (var (r, pass) in results.Select((x, i) => (x, i)))
        {
            foreach (var rule in r.Rules)
                sb.AppendLine(string.Join(',',
                    pass == 0 ? 1 : 3, rule.Tf, rule.Side, rule.Target, $"\"{rule.Text}\"",
                    rule.Search.Trades, F(rule.Search.MeanR), F(rule.Search.TStat), F(rule.Search.WinShare), F(rule.PositiveYears),
                    F(rule.Group.MeanR), rule.Check.Trades, F(rule.Check.MeanR), F(rule.Check.TStat),
                    rule.Other?.Trades, F(rule.Other?.MeanR ?? double.NaN),
                    rule.BeatsChance ? 1 : 0, rule.HoldsOnCheck ? 1 : 0));
        }
        // Rows end with AppendLine (platform newline); the header uses a literal \n.
        return sb.ToString();
    }
}
