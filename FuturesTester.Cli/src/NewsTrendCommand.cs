/*
 * Measures, for one futures root, how directional news days are and how news-fade trades behave,
 * then writes a Markdown report. Run loads bars per contract and files them by contract and
 * trading date, and records one news moment per trading date. It walks only the backtest and
 * forward ranges of the split, building study days and replaying the fade strategy with
 * SegmentedRunner. It tags each trade with two trend readings. Report turns both lists into
 * tables, using Median, T and Usd for the statistics and formatting.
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
using FuturesTester.Statistics.Strategies;

namespace FuturesTester.Cli;

/// <summary>
/// How one-directional the main session is on news days compared with days without news,
/// whether simple signals around the news guess the day's direction, and how news-fade trades
/// do depending on the 5- and 15-minute trend at the decision minute.
/// Periods come from a 60/20/20 split; the final part is not looked at.
/// </summary>
internal static class NewsTrendCommand
{
    /// <summary>
    /// Applied only where a call passes it explicitly; numbers formatted inside interpolation holes
    /// without it follow the current culture.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Always returns 0 when it completes. The local DayBars function at the end reads byDay, so it
    /// is only called after byDay has been filled.
    /// </summary>
    public static int Run(Options opts, Stopwatch sw)
    {
        var streams = ContractBarSource.Load(new DataStore(opts.DataRoot), opts.Root);
        var instrument = Instrument.ByRoot(opts.Root);
        var calendar = SessionCalendar.ForRoot(opts.Root);
        var news = NewsCalendar.Load(NewsCalendar.DefaultPath(opts.DataRoot));
        var moments = NewsMoments.Build(news, NewsGroups.DefaultKeys);
        // Yields backtest, forward and final date ranges between opts.From and opts.To; the final
        // range is only printed in the report header.
        var split = ForwardSplit.Parse("60/20/20").Split(opts.From, opts.To);

        // Keyed by contract as well as date so that overlapping contracts keep separate bars;
        // DayBars then picks the front contract's list.
        var byDay = new Dictionary<(ContractSymbol, DateOnly), List<Bar>>();
        foreach (var (symbol, bars) in streams)
            foreach (var bar in bars)
            {
                var key = (symbol, TradingCalendar.TradingDate(bar.OpenTimeMs));
                // Creates the list on the first bar for a key; bars are kept in stream order.
                if (!byDay.TryGetValue(key, out var list)) byDay[key] = list = [];
                list.Add(bar);
            }

        // First news moment before 15:30 New York on each date.
        var firstByDate = new Dictionary<DateOnly, NewsMoment>();
        foreach (var moment in moments)
        {
            var tradingDate = TradingCalendar.TradingDate(moment.TimeMs);
            // The 15:30 cutoff is built in New York local time for that trading date and converted
            // to UTC milliseconds, so it follows the New York clock rather than a fixed UTC hour.
            var cutoffMs = TradingCalendar.NewYorkToUtcMs(tradingDate.ToDateTime(new TimeOnly(15, 30)));
            // Keeps the first qualifying moment met for each date and ignores later ones; this is
            // the earliest in time only if moments come in time order.
            if (moment.TimeMs < cutoffMs && !firstByDate.ContainsKey(tradingDate)) firstByDate[tradingDate] = moment;
        }

        // 1. How one-directional each day is, with and without news.
        var days = new List<(string Part, StudyDay Day)>();
        // The part labels are matched by exact text in Report, so renaming them here means
        // renaming them there too.
        foreach (var (part, from, to) in new[]
                 {
                     ("бэктест", split.BackFrom, split.BackTo),
                     ("форвард", split.ForwardFrom, split.ForwardTo),
                 })
        {
            // Both ends are inclusive; weekends and holidays drop out because calendar.Get returns
            // null for them.
            for (var date = from; date <= to; date = date.AddDays(1))
            {
                var session = calendar.Get(date);
                if (session is null || session.IsEarlyClose) continue; // a shortened day shortens the window
                var bars = DayBars(date);
                if (bars is null) continue; // roll day or no data
                // A date with no news passes the default moment, and Report counts a day as a news
                // day only when its Group is not null.
                var day = NewsTrendStudy.Day(date, bars, firstByDate.GetValueOrDefault(date));
                if (day is not null) days.Add((part, day));
            }
        }

        // 2. Fade trades, each with the 5- and 15-minute trend at the moment of submission.
        const int M5 = 5, M15 = 15;
        // Defaults can be overridden by "key=value" entries in opts.Sets. Splitting at the first
        // '=' lets values contain '='. An entry without '=' stores an empty string, and a repeated
        // key keeps its last value.
        var fadeOptions = new Dictionary<string, string> { ["run_atr"] = "2", ["lead_minutes"] = "8" };
        foreach (var pair in (opts.Sets ?? []).Select(x => x.Split('=', 2)))
            fadeOptions[pair[0]] = pair.Length > 1 ? pair[1] : "";
        var fade = NewsFadeOptions.FromParameters(fadeOptions);
        var definition = StrategyCatalog.NewsFade(fade, news);
        var settings = new RunSettings(
            opts.Root, instrument, 0.5m, fade.SlippageTicks, fade.SlippageTicks,
            FuturesTester.Engine.Replay.DailyLossMode.Research,
            FuturesTester.Engine.Risk.AccountProfile.LucidFlex50k.TradeRulesOnly);
        var fades = new List<(string Part, TradeRecord Trade, int Trend5, int Trend15)>();
        foreach (var (part, from, to) in new[]
                 {
                     ("бэктест", split.BackFrom, split.BackTo),
                     ("форвард", split.ForwardFrom, split.ForwardTo),
                 })
        {
            // Each part is replayed separately over all streams. Trades whose date has no
            // front-contract bars are dropped below.
            var r = SegmentedRunner.Run(streams, from, to, definition.Factory, settings);
            foreach (var trade in r.AccountTrades)
            {
                var bars = DayBars(trade.TradingDate);
                if (bars is null) continue;
                // Report compares these values with +1 for a long, −1 for a short, and with 0 for
                // no trend.
                fades.Add((part, trade,
                    NewsTrendStudy.Trend(bars, trade.SubmittedAtMs, M5, 20),
                    NewsTrendStudy.Trend(bars, trade.SubmittedAtMs, M15, 20)));
            }
        }

        // The report file name depends only on the root, so a rerun overwrites the earlier report.
        var report = Report(opts, split, days, fades, fade, instrument);
        Directory.CreateDirectory(opts.ReportsRoot);
        var file = Path.Combine(opts.ReportsRoot, $"news-trend-{opts.Root}.md");
        File.WriteAllText(file, report);
        Console.WriteLine($"{days.Count} days, {fades.Count} fade trades in {sw.Elapsed.TotalSeconds:F0} s; report {file}");
        return 0;

        // Resolves the front contract for the date through the roll calendar and returns null when
        // that contract has no bars filed under the date.
        List<Bar>? DayBars(DateOnly date) =>
            byDay.GetValueOrDefault((ContractRollCalendar.Front(opts.Root, date, calendar), date));
    }

    private static string Report(
        Options opts, SplitPeriods split, List<(string Part, StudyDay Day)> days,
        List<(string Part, TradeRecord Trade, int Trend5, int Trend15)> fades,
        NewsFadeOptions fade, Instrument instrument)
    {
        var tick = instrument.TickValue;
        // Round-trip cost per contract: two 0.50 commissions plus one tick of slippage on entry
        // and on exit. With a tick value of 12.50 this is 1.00 + 25.00 = 26.00.
        var cost = 2 * 0.50m + 2 * tick;
        var b = new StringBuilder();
        b.AppendLine($"# Идёт ли цена в день новости в одну сторону — {opts.Root}").AppendLine();
        b.AppendLine($"Бэктест {split.BackFrom:dd.MM.yyyy} – {split.BackTo:dd.MM.yyyy}, форвард {split.ForwardFrom:dd.MM.yyyy} – {split.ForwardTo:dd.MM.yyyy}; " +
                     $"финальная часть ({split.FinalFrom:dd.MM.yyyy} – {split.FinalTo:dd.MM.yyyy}) не смотрелась. " +
                     $"Новости — группы по умолчанию ({string.Join(", ", NewsGroups.DefaultKeys)}), " +
                     "первая за день до 15:30 Нью-Йорка. " +
                     "Дни без новостей — контроль, их «момент» — 10:00. Неполные дни и дни сокращённой сессии не берутся.").AppendLine();

        b.AppendLine("## 1. Насколько день идёт в одну сторону").AppendLine();
        b.AppendLine("Однонаправленность = |закрытие − открытие| / (максимум − минимум) основной сессии 9:30–16:00: " +
                     "1 — от открытия до закрытия по прямой, 0 — закрылся где открылся. " +
                     "«После новости» — то же от минуты новости до 16:00.").AppendLine();
        b.AppendLine("| Часть | Дни | Число дней | Однонаправленность (медиана) | Дней ≥ 0,5 | Ход дня, пунктов (медиана) | После новости (медиана) |");
        b.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var part in new[] { "бэктест", "форвард" })
            foreach (var isNews in new[] { true, false })
            {
                // A day counts as a news day exactly when its Group is set; empty combinations
                // produce no row.
                var set = days.Where(x => x.Part == part && (x.Day.Group is not null) == isNews).Select(x => x.Day).ToArray();
                if (set.Length == 0) continue;
                // Range is stored in ticks and multiplied by tick size to give points. The
                // after-news median applies only to news days, so control rows show a dash.
                b.AppendLine($"| {part} | {(isNews ? "с новостью" : "без новостей")} | {set.Length} | " +
                             $"{Median(set.Select(x => x.Efficiency)):0.00} | {(double)set.Count(x => x.Efficiency >= .5) / set.Length:P0} | " +
                             $"{Median(set.Select(x => x.RangeTicks * (double)instrument.TickSize)):0} | " +
                             $"{(isNews ? Median(set.Select(x => x.EfficiencyAfter)).ToString("0.00", Ru) : "—")} |");
            }
        b.AppendLine().AppendLine("По группам новостей (бэктест и форвард вместе):").AppendLine();
        b.AppendLine("| Группа | Дней | Однонаправленность (медиана) | Дней ≥ 0,5 | После новости (медиана) |");
        b.AppendLine("|---|---|---|---|---|");
        // Pools both parts and lists the groups with the most days first.
        foreach (var set in days.Where(x => x.Day.Group is not null).GroupBy(x => x.Day.Group!)
                     .OrderByDescending(g => g.Count()))
        {
            var s = set.Select(x => x.Day).ToArray();
            b.AppendLine($"| {set.Key} | {s.Length} | {Median(s.Select(x => x.Efficiency)):0.00} | " +
                         $"{(double)s.Count(x => x.Efficiency >= .5) / s.Length:P0} | {Median(s.Select(x => x.EfficiencyAfter)):0.00} |");
        }

        b.AppendLine().AppendLine("## 2. Угадывается ли направление").AppendLine();
        b.AppendLine("Сделка в сторону признака, 1 контракт, держится до 16:00. «Угадано» — доля дней, " +
                     "где цена к 16:00 ушла в эту сторону. $ на сделку — до издержек; " +
                     $"после издержек — минус ${cost.ToString("0.00", Ru)} (комиссия и тик проскальзывания на входе и выходе). " +
                     "t — насколько результат отличим от нуля (меньше 2 — неотличим).").AppendLine();
        foreach (var part in new[] { "бэктест", "форвард" })
        {
            b.AppendLine($"**{part}**").AppendLine();
            b.AppendLine("| Признак | Дни | Сделок | Угадано | $ на сделку | После издержек | t |");
            b.AppendLine("|---|---|---|---|---|---|---|");
            foreach (var signal in NewsTrendStudy.Signals)
                foreach (var isNews in new[] { true, false })
                {
                    // The run-up signal is only taken on days with news.
                    if (!isNews && signal == "Разгон за 120 мин до новости (по нему)") continue;
                    var set = days.Where(x => x.Part == part && (x.Day.Group is not null) == isNews)
                        .SelectMany(x => x.Day.Signals.Where(s => s.Signal == signal && s.Direction != 0)).ToArray();
                    if (set.Length == 0) continue;
                    // Ticks times tick value gives dollars before costs; the next column subtracts
                    // the flat cost from the mean.
                    var dollars = set.Select(s => s.Ticks * tick).ToArray();
                    // Control days have no news, so their labels drop the "before/after news"
                    // phrases and show 10:00 in place of the news.
                    var label = isNews ? signal : signal.Replace(" до новости", "").Replace(" после новости", "").Replace("новости", "10:00");
                    b.AppendLine($"| {label} | {(isNews ? "с новостью" : "без новостей (10:00)")} | {set.Length} | " +
                                 $"{(double)set.Count(s => s.Ticks > 0) / set.Length:P0} | {Usd(dollars.Average())} | " +
                                 $"{Usd(dollars.Average() - cost)} | {T(dollars):0.00} |");
                }
            b.AppendLine();
        }
        b.AppendLine("«Разгон по нему» — в сторону движения за 120 мин до новости; " +
                     "стратегия «против разгона» — обратная сторона (тот же результат с минусом, но вход у неё за " +
                     "минуты до новости и выход через 5 мин).").AppendLine();

        // 3. Fade trades split by the trend at the decision minute.
        b.AppendLine("## 3. Тренд как фильтр для сделок против разгона").AppendLine();
        b.AppendLine($"Стратегия: {fade.Describe()}").AppendLine();
        b.AppendLine("Тренд — в минуту решения (за минуту до входа): по закрытым 5- и 15-минутным свечам. " +
                     "«По тренду» — сделка в сторону тренда.").AppendLine();
        b.AppendLine("| Часть | Тренд | Сделка | Сделок | $ на сделку | Итог | t |");
        b.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var part in new[] { "бэктест", "форвард" })
            foreach (var (trend, pick) in new (string, Func<(string Part, TradeRecord Trade, int Trend5, int Trend15), int>)[]
                     { ("M5", x => x.Trend5), ("M15", x => x.Trend15) })
                foreach (var (label, test) in new (string, Func<int, int, bool>)[]
                         {
                             ("по тренду", (t, side) => t == side),
                             ("против тренда", (t, side) => t == -side),
                             ("тренда нет", (t, _) => t == 0),
                             ("все", (_, _) => true),
                         })
                {
                    // Long maps to +1 and anything else to −1. "По тренду" needs the trend to
                    // equal that side, "против" needs the opposite sign, and "все" keeps every
                    // trade. Unlike section 2, this uses the engine's NetDollars.
                    var set = fades.Where(x => x.Part == part && test(pick(x), x.Trade.Side == FuturesTester.Engine.Execution.TradeSide.Long ? 1 : -1))
                        .Select(x => (double)x.Trade.NetDollars).ToArray();
                    if (set.Length == 0) continue;
                    b.AppendLine($"| {part} | {trend} | {label} | {set.Length} | {Usd(set.Average())} | {Usd(set.Sum())} | {T(set):0.00} |");
                }
        return b.ToString();
    }

    private static double Median(IEnumerable<double> values)
    {
        var a = values.OrderBy(x => x).ToArray();
        // Even counts average the two middle values: [1, 3, 5, 7] gives (3 + 5) / 2 = 4. An empty
        // input gives 0.
        return a.Length == 0 ? 0 : a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }

    private static double T(IReadOnlyList<double> x)
    {
        // One-sample t statistic of the mean against zero, using the n − 1 standard deviation. For
        // 1, 2, 3: mean 2, sd 1, t = 2 / (1 / √3) ≈ 3.46. Fewer than two values or zero spread
        // give 0.
        if (x.Count < 2) return 0;
        var mean = x.Average();
        var sd = Math.Sqrt(x.Sum(v => (v - mean) * (v - mean)) / (x.Count - 1));
        return sd > 0 ? mean / (sd / Math.Sqrt(x.Count)) : 0;
    }

    /// <summary>
    /// Converts decimals to double so both overloads share one calculation.
    /// </summary>
    private static double T(IReadOnlyList<decimal> x) => T(x.Select(v => (double)v).ToArray());
    /// <summary>
    /// Negative amounts get a typographic minus before the dollar sign, and the magnitude uses
    /// ru-RU digit grouping with a decimal comma and two decimals.
    /// </summary>
    private static string Usd(double v) => (v < 0 ? "−$" : "$") + Math.Abs(v).ToString("N2", Ru);
    private static string Usd(decimal v) => Usd((double)v);
}
