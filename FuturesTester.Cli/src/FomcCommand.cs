/*
 * Builds one instrument's FOMC study. Bars are grouped by contract and trading day. For each full
 * session in the backtest and forward windows, a FomcStudy day is built for the front contract,
 * anchored at 14:00 New York. A day is flagged FOMC when the news calendar holds a 14:00 rate
 * decision for it, and is a control day otherwise. Report turns these days into a Markdown file of
 * move and reversal statistics, the fixed battery of entries scored on FOMC days only, and a
 * per-meeting listing. Formatting helpers render percentages, dollars, medians and a t statistic.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;
using FuturesTester.Statistics.News;
using FuturesTester.Statistics.Research;

namespace FuturesTester.Cli;

// Does the market overshoot and reverse around the scheduled Fed announcement?
// 14:00 Eastern releases, 14:30 press conferences. Only the backtest and forward parts
// are read; the final part is not.
internal static class FomcCommand
{
    /// <summary>
    /// These labels are printed in the tables and are also the key Report uses to split days into
    /// parts, so they must stay distinct from each other.
    /// </summary>
    private const string Back = "бэктест";
    private const string Forward = "форвард";

    /// <summary>
    /// Slippage in ticks for market entry and exit, passed to FomcStudy.Fade. The limit tests take
    /// only the exit value. Both figures are also quoted in the report text.
    /// </summary>
    private const int SlipIn = 2, SlipOut = 1;
    /// <summary>
    /// Formats every percentage, dollar amount and one-decimal number in the report, so the output
    /// uses comma decimals.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    // Pre-registered battery, written before it ran.
    private static readonly (string Name, Func<FomcDay, FomcTrade?> Trade)[] Tests =
    [
        ("Против первых 5 мин, выход 15:00",  d => FomcStudy.Fade(d, 5,  60, SlipIn, SlipOut)),
        ("Против первых 5 мин, выход 16:00",  d => FomcStudy.Fade(d, 5,  120, SlipIn, SlipOut)),
        ("Против первых 15 мин, выход 15:00", d => FomcStudy.Fade(d, 15, 60, SlipIn, SlipOut)),
        ("Против первых 15 мин, выход 16:00", d => FomcStudy.Fade(d, 15, 120, SlipIn, SlipOut)),
        ("Против первых 30 мин, выход 15:00", d => FomcStudy.Fade(d, 30, 60, SlipIn, SlipOut)),
        ("Против первых 30 мин, выход 16:00", d => FomcStudy.Fade(d, 30, 120, SlipIn, SlipOut)),
        ("Два лимитника ±1 ATR, выход 16:00", d => FomcStudy.Limits(d, 1.0, 120, SlipOut)),
        ("Два лимитника ±2 ATR, выход 16:00", d => FomcStudy.Limits(d, 2.0, 120, SlipOut)),
    ];

    /// <summary>
    /// Returns 0 once the report is written. The stopwatch is only read for the elapsed seconds in
    /// the console summary.
    /// </summary>
    public static int Run(Options opts, Stopwatch sw)
    {
        var barsByContract = ContractBarSource.Load(new DataStore(opts.DataRoot), opts.Root);
        var instrument = Instrument.ByRoot(opts.Root);
        var sessions = SessionCalendar.ForRoot(opts.Root);
        // The "60/20/20" split yields three windows over From..To. Only the backtest and forward
        // windows are walked below.
        var split = ForwardSplit.Parse("60/20/20").Split(opts.From, opts.To);

        // Each contract's bars, grouped by exchange trading day.
        var byDay = new Dictionary<(ContractSymbol, DateOnly), List<Bar>>();
        foreach (var (c, bars) in barsByContract)
            foreach (var b in bars)
            {
                // Bars are keyed by the trading date of their open time, which is the same date
                // later used for the session and front-contract lookups.
                var key = (c, TradingCalendar.TradingDate(b.OpenTimeMs));
                // The first bar for a key creates its list. Later bars are appended in the order
                // ContractBarSource returned them.
                if (!byDay.TryGetValue(key, out var list)) byDay[key] = list = [];
                list.Add(b);
            }

        // Only rate decisions stamped exactly 14:00 New York are kept. Any other decision time is
        // dropped, so that day is treated as a control. ToDictionary throws if two kept decisions
        // fall on the same trading date.
        var announcements = NewsCalendar.Load(NewsCalendar.DefaultPath(opts.DataRoot))
            .Where(e => e.Title == "Fed Interest Rate Decision")
            .Select(e => e.TimeMs)
            .Where(t => { var ny = TradingCalendar.ToNewYork(t); return ny.Hour == 14 && ny.Minute == 0; })
            .ToDictionary(t => TradingCalendar.TradingDate(t));

        var days = new List<(string Part, FomcDay Day)>();
        foreach (var (part, from, to) in new[] { (Back, split.BackFrom, split.BackTo),
                                                 (Forward, split.ForwardFrom, split.ForwardTo) })
            for (var date = from; date <= to; date = date.AddDays(1))
            {
                if (sessions.Get(date) is not { IsEarlyClose: false }) continue; // full sessions only

                // Only the front contract for the date is studied. If that contract has no bars on
                // the date, the date is skipped.
                var contract = ContractRollCalendar.Front(opts.Root, date, sessions);
                if (byDay.GetValueOrDefault((contract, date)) is not { } bars) continue;

                // When no announcement exists, the anchor is still 14:00 New York on that date, so
                // control days are measured from the same clock time.
                var announced = announcements.TryGetValue(date, out var t) ? t
                    : TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(14, 0)));
                var fomc = announcements.ContainsKey(date);

                // When FomcStudy.Day yields nothing, the date is left out of both the FOMC and
                // control groups.
                if (FomcStudy.Day(date, bars, announced, fomc) is { } d)
                    days.Add((part, d));
            }

        var report = Report(opts, split, days, instrument);
        Directory.CreateDirectory(opts.ReportsRoot);
        // Each run overwrites fomc-<root>.md in the reports folder.
        var path = Path.Combine(opts.ReportsRoot, "fomc-" + opts.Root + ".md");
        File.WriteAllText(path, report);

        Console.WriteLine($"{days.Count(d => d.Day.Fomc)} FOMC days, " +
                          $"{days.Count(d => !d.Day.Fomc)} control days in {sw.Elapsed.TotalSeconds:F0} s; report {path}");
        return 0;
    }

    // ---------- report ----------

    private static string Report(Options opts, SplitPeriods split,
        List<(string Part, FomcDay Day)> days, Instrument instrument)
    {
        var b = new StringBuilder();
        b.AppendLine($"# FOMC: рывок и разворот — {opts.Root} (D-083)").AppendLine();
        b.AppendLine($"Бэктест {split.BackFrom:dd.MM.yyyy} – {split.BackTo:dd.MM.yyyy}, " +
                     $"форвард {split.ForwardFrom:dd.MM.yyyy} – {split.ForwardTo:dd.MM.yyyy}; " +
                     "финальная часть не читалась. Плановые решения в 14:00 Нью-Йорка " +
                     "(21:00 Кишинёва); в 14:30 — пресс-конференция. Цена до решения — закрытие 13:59; " +
                     "ATR — 14 пятиминуток до 14:00. Контроль — обычные дни в 14:00. Правила " +
                     "записаны до прогона (D-083)." ).AppendLine();

        b.AppendLine("## 1. Как часто бывает рывок и разворот").AppendLine();
        b.AppendLine("«Разворот» — после первых 15 минут цена до 16:00 уходит за цену до 14:00 в " +
                     "обратную сторону хотя бы на 1 ATR. «Закрытие против рывка» — к 15:59 цена по " +
                     "другую сторону от цены до 14:00, чем через 15 минут. Ход — медиана модуля, в ATR." ).AppendLine();
        b.AppendLine("| Часть | Дни | Число | Ход за 5 мин | за 15 | за 30 | Разворот | " +
                     "Закрытие против рывка | Ход 14:00–16:00 (макс − мин) |");
        b.AppendLine("|---|---|---|---|---|---|---|---|---|");
        // Rows are emitted backtest first, then forward, with FOMC before control days. A group
        // with no days prints no row.
        foreach (var part in new[] { Back, Forward })
            foreach (var isFomc in new[] { true, false })
            {
                var g = days.Where(x => x.Part == part && x.Day.Fomc == isFomc).Select(x => x.Day).ToArray();
                if (g.Length == 0) continue;
                // Undecided reversals (null) are left out of both the count and the denominator.
                var reversals = g.Select(FomcStudy.Reversed).Where(r => r.HasValue).ToArray();
                var settled = g.Where(d => d.Price(15).HasValue && d.Price(120).HasValue).ToArray();
                // A day counts when the 16:00 move has the opposite sign to the 15-minute move.
                // Example: Before 100, 15-minute price 108, 16:00 price 97 gives −1 == −(+1), so
                // it counts. If the 15-minute price equals Before, the day counts only when 16:00
                // also equals Before.
                var rejections = settled.Count(d =>
                        Math.Sign(d.Price(120)!.Value - d.Before) == -Math.Sign(d.Price(15)!.Value - d.Before));
                b.AppendLine($"| {part} | {(isFomc ? "FOMC" : "обычные")} | {g.Length} | " +
                    $"{Med(g, 5)} | {Med(g, 15)} | {Med(g, 30)} | " +
                    $"{Pct(reversals.Count(r => r!.Value), reversals.Length)} | " +
                    $"{Pct(rejections, settled.Length)} | " +
                    $"{Median(g.Select(d => (d.After.Max(static b => b.High) - d.After.Min(static b => b.Low)) / d.AtrTicks)):0.0} |");
            }

        b.AppendLine().AppendLine("## 2. Входы против рывка — только дни FOMC").AppendLine();
        b.AppendLine($"1 контракт; по рынку вход +{SlipIn} тика, выход +{SlipOut}, комиссия $1; " +
                     "лимит — по своей цене, если цена прошла его на тик; оба в одной минуте — худший " +
                     "исход. Без стопа: «худший ход» — сколько позиция была в минусе по пути. " +
                     $"Признано, если на бэктесте t ≥ {2.50.ToString("0.00", Ru)} (5 % на {Tests.Length} проверок), " +
                     $"на форварде t ≥ {1.65.ToString("0.00", Ru)}, после издержек в плюсе в обеих частях.").AppendLine();
        b.AppendLine("| Вход | Бэктест: сделок | угадано | $ на сделку | худшая сделка | худший ход (медиана) | t | Форвард: сделок | угадано | $ на сделку | t | Итог |");
        b.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|");

        // Net dollars per trade are ticks times tick value minus $1 commission. At tick value
        // 12.5, 5 ticks gives 61.5.
        decimal Net(FomcTrade t) => t.Ticks * instrument.TickValue - 1;
        // The trade's ticks, less the $1 commission converted to ticks, divided by ATR. This is
        // the series the t test runs on. At tick value 12.5 the commission is 0.08 ticks, so 10
        // ticks with ATR 20 gives 0.496.
        double R((FomcDay d, FomcTrade t) x) => (x.t.Ticks - (double)(decimal.One / instrument.TickValue)) / x.d.AtrTicks;
        // An empty part averages to 0, which fails the strictly-positive check in the pass test.
        decimal AvgNet(List<(FomcDay d, FomcTrade t)> x) => x.Count == 0 ? 0 : x.Average(v => Net(v.t));

        var passed = new List<string>();
        foreach (var (name, trade) in Tests)
        {
            // Captures the current test's delegate. Days where it produces no trade are excluded
            // rather than counted as zero.
            List<(FomcDay d, FomcTrade t)> Part(string part) =>
                days.Where(x => x.Part == part && x.Day.Fomc)
                    .Select(x => (Day: x.Day, Trade: trade(x.Day)))
                    .Where(x => x.Trade.HasValue)
                    .Select(x => (x.Day, x.Trade!.Value))
                    .ToList();

            var backTrades = Part(Back);
            var forwardTrades = Part(Forward);
            var backT = T(backTrades.Select(R).ToArray());
            var forwardT = T(forwardTrades.Select(R).ToArray());
            // All four conditions must hold. The 2.50 and 1.65 thresholds are repeated in the
            // explanatory text above, so both places must change together.
            var win = backT >= 2.50 && forwardT >= 1.65 && AvgNet(backTrades) > 0 && AvgNet(forwardTrades) > 0;
            if (win) passed.Add(name);
            b.AppendLine($"| {name} | {backTrades.Count} | {Pct(backTrades.Count(x => Net(x.t) > 0), backTrades.Count)} | " +
                $"{Usd(AvgNet(backTrades))} | " +
                $"{Usd(backTrades.Count == 0 ? 0 : backTrades.Min(x => Net(x.t)))} | " +
                $"{Usd((decimal)Median(backTrades.Select(x => (double)(x.t.WorstTicks * instrument.TickValue))))} | " +
                $"{backT:0.00} | {forwardTrades.Count} | {Pct(forwardTrades.Count(x => Net(x.t) > 0), forwardTrades.Count)} | {Usd(AvgNet(forwardTrades))} | {forwardT:0.00} | " +
                $"{(win ? "✓ преимущество" : "—")} |");
        }

        b.AppendLine().AppendLine("## 3. По заседаниям — только для просмотра").AppendLine();
        b.AppendLine("| Дата | Часть | Ход за 15 мин, ATR | Разворот | 15 мин → 16:00, $ (против рывка) |");
        b.AppendLine("|---|---|---|---|---|");
        foreach (var (part, d) in days.Where(x => x.Day.Fomc).OrderBy(x => x.Day.Date))
        {
            // Uses the same 15-minute fade with a 16:00 exit as the fourth battery entry, for
            // display only, with no pass/fail.
            var t = FomcStudy.Fade(d, 15, 120, SlipIn, SlipOut);
            var reversed = FomcStudy.Reversed(d) is { } r ? (r ? "да" : "нет") : "—";
            b.AppendLine($"| {d.Date:dd.MM.yyyy} | {part} | " +
                $"{((d.Price(15) ?? d.Before) - d.Before) / d.AtrTicks:+0.0;−0.0;0} | " +
                $"{reversed} | " +
                $"{(t is null ? "—" : Usd(t.Value.Ticks * instrument.TickValue - 1))} |");
        }

        b.AppendLine().AppendLine("## Вывод").AppendLine();
        // The conclusion lists the passing entries, or else states that none of the battery passed
        // on this root.
        b.AppendLine(passed.Count > 0
            ? $"Прошли все условия: {string.Join("; ", passed)}. Кандидаты: дальше — подтверждение на новых заседаниях (после 23.10.2026) или на финальной части по решению Ивана."
            : $"Ни один из {Tests.Length} входов не прошёл все условия на {opts.Root}.");
        return b.ToString();
    }

    // ---------- formatting ----------

    private static string Pct(int a, int b) => b == 0 ? "—" : ((double)a / b).ToString("P0", Ru);
    /// <summary>
    /// Negative amounts get a typographic minus before the dollar sign, and the absolute value is
    /// formatted with two decimals.
    /// </summary>
    private static string Usd(decimal v) => (v < 0 ? "−$" : "$") + Math.Abs(v).ToString("N2", Ru);

    /// <summary>
    /// The median absolute move at minute m, in ATR units, over days that have a price at that
    /// minute. With no such days it prints 0.0.
    /// </summary>
    private static string Med(FomcDay[] g, int m) =>
        Median(g.Where(d => d.Price(m).HasValue)
                .Select(d => Math.Abs(d.Price(m)!.Value - d.Before) / d.AtrTicks)).ToString("0.0", Ru);

    private static double Median(IEnumerable<double> values)
    {
        // Sorts a copy of the values. An empty input gives 0, and an even count averages the
        // middle pair: {1,3,4,9} gives 3.5.
        var v = values.OrderBy(x => x).ToArray();
        return v.Length == 0 ? 0 : v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2;
    }

    /// <summary>
    /// A one-sample t statistic of the mean against zero, using the n−1 sample deviation. Example:
    /// {1,2,3} has mean 2 and sd 1, so t = 2/(1/√3) ≈ 3.46.
    /// </summary>
    private static double T(IReadOnlyList<double> x)
    {
        // With fewer than two values, or when zero spread on the next lines returns 0, the result
        // is 0, which never meets either threshold.
        if (x.Count < 2) return 0;
        var mean = x.Average();
        var sd = Math.Sqrt(x.Sum(v => (v - mean) * (v - mean)) / (x.Count - 1));
        return sd > 0 ? mean / (sd / Math.Sqrt(x.Count)) : 0;
    }
}
