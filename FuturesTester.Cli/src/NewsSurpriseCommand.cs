/*
 * Builds a Markdown study of how one futures root's price behaves after economic releases and
 * writes it to the reports folder. Run loads every contract's bars and indexes them by contract
 * and trading date. It keeps releases whose main figure has both an actual and a forecast,
 * standardizes their surprises, and tags each release with a part of history by its date. Each
 * release becomes a SurpriseEvent built from the front contract's bars for that day. Group signs
 * learned from backtest events feed one of three reports, chosen by the flags: the final-part
 * check, the first-minute continuation rule, or the default multi-section study. All three share
 * the Pct, Usd and T helpers and measure moves in ATR units.
 */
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
using FuturesTester.Statistics.Optimization;
using FuturesTester.Statistics.Research;

namespace FuturesTester.Cli;

/// <summary>
/// What the market does after economic data comes out. Releases are split into
/// backtest, forward and final parts. The report covers the first-five-minute
/// reaction to the surprise and how the price moves later. It also covers the
/// hypothesis trades entered after the release, the first-minute continuation
/// rule, and a single check on the final part. Every release is attributed to
/// the front contract trading on its day.
/// </summary>
internal static class NewsSurpriseCommand
{
    /// <summary>
    /// Part labels are stored in Row.Part and printed as they are into the report tables; every
    /// filter compares against these exact strings.
    /// </summary>
    private const string Back = "бэктест";
    private const string Forward = "форвард";
    private const string Final = "финал";

    /// <summary>
    /// Russian formatting gives percentages, dollar amounts and t values a comma decimal separator,
    /// matching the report text.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// One usable release, together with the part of history (back, forward or final) that its
    /// trading date falls in.
    /// </summary>
    private sealed record Row(string Part, SurpriseEvent Event);

    /// <summary>
    /// When both flags are set, final wins over first; in the shown code the method returns 0 on
    /// every path that reaches the end.
    /// </summary>
    public static int Run(Options opts, System.Diagnostics.Stopwatch sw, bool final = false, bool first = false)
    {
        var store = new DataStore(opts.DataRoot);
        var bars = ContractBarSource.Load(store, opts.Root);
        var instrument = Instrument.ByRoot(opts.Root);
        var sessions = SessionCalendar.ForRoot(opts.Root);
        var events = NewsCalendar.Load(NewsCalendar.DefaultPath(opts.DataRoot));
        // Ordinal set of group keys: the default groups plus "claims"; a duplicate key collapses
        // into one entry.
        var keys = NewsGroups.DefaultKeys.Append("claims").ToHashSet(StringComparer.Ordinal);
        var moments = NewsMoments.Build(events, keys);
        // The From–To range is cut 60/20/20 into back, forward and final ranges; the final bounds
        // are nullable and are checked before use below.
        var split = ForwardSplit.Parse("60/20/20").Split(opts.From, opts.To);

        // Grouping by (contract, trading date) lets each release look up only its front contract's
        // bars for a single day instead of scanning every bar.
        var byContractDay = new Dictionary<(ContractSymbol Contract, DateOnly Date), List<Bar>>();
        foreach (var (contract, contractBars) in bars)
            foreach (var bar in contractBars)
            {
                // Bars are keyed by the trading date from TradingCalendar, the same function used
                // for release times below, so both sides of the lookup agree on the day.
                var key = (contract, TradingCalendar.TradingDate(bar.OpenTimeMs));
                if (!byContractDay.TryGetValue(key, out var list)) byContractDay[key] = list = [];
                list.Add(bar);
            }

        // Releases missing an actual or a forecast are dropped here, so they never reach rows or
        // any report.
        var surprised = moments.Where(m => m is { Main.Actual: not null, Main.Forecast: not null }).ToArray();
        // The index in zScores lines up with surprised, and the loop below relies on that by reading
        // zScores[i]. 8 is the number of prior releases needed, as the report text states.
        var zScores = NewsSurpriseStudy.Standardize(
            surprised.Select(m => (m.Main.Title, m.TimeMs, m.Main.Actual!.Value - m.Main.Forecast!.Value)).ToArray(), 8);

        var rows = new List<Row>();
        for (var i = 0; i < surprised.Length; i++)
        {
            var moment = surprised[i];
            var date = TradingCalendar.TradingDate(moment.TimeMs);
            // Date ranges are tested in order back, forward, final; the final range counts only
            // when the final flag is set, so default and first-minute runs never produce Final
            // rows and their final data stays unread.
            var part = date >= split.BackFrom && date <= split.BackTo ? Back
                : date >= split.ForwardFrom && date <= split.ForwardTo ? Forward
                : final && split.FinalFrom is { } f && split.FinalTo is { } g && date >= f && date <= g ? Final
                : null;
            if (part is null) continue;
            var session = sessions.Get(date);
            // Days without a session, or with an early close, are skipped.
            if (session is null || session.IsEarlyClose) continue;

            // The release is tied to the roll calendar's front contract; if that contract has no
            // bars on that date, the release is silently dropped.
            var contract = ContractRollCalendar.Front(opts.Root, date, sessions);
            if (!byContractDay.TryGetValue((contract, date), out var day)) continue;
            // zScores[i] belongs to surprised[i]; Event may return null, and then the release is
            // not counted.
            var surpriseEvent = NewsSurpriseStudy.Event(date, day, moment, moment.Main, zScores[i]);
            if (surpriseEvent is not null) rows.Add(new Row(part, surpriseEvent));
        }

        // Signs per group come from backtest rows only, so forward and final parts are judged with
        // directions fixed beforehand; the reports read each value as up (>0), down (<0) or
        // unclear (0).
        var good = NewsSurpriseStudy.GoodSigns(
            rows.Where(r => r.Part == Back).Select(r => r.Event), 10);
        var report = final ? FinalReport(opts, split, rows, good, instrument)
            : first ? FirstReport(opts, split, rows, instrument)
            : Report(opts, split, rows, good, instrument);
        Directory.CreateDirectory(opts.ReportsRoot);
        // The file name depends only on mode and root, so each rerun overwrites the previous
        // report of the same kind.
        var path = Path.Combine(opts.ReportsRoot,
            final ? $"news-surprise-final-{opts.Root}.md" : first ? $"news-first-minute-{opts.Root}.md" : $"news-surprise-{opts.Root}.md");
        File.WriteAllText(path, report);
        Console.WriteLine($"{rows.Count} releases in {sw.Elapsed.TotalSeconds:F0} s; report {path}");
        return 0;
    }

    // First-minute continuation: the direction is the sign of
    // the price change over the first minute; entry is on the close of that
    // first one-minute bar, exit on the close of minute five; confirmation is
    // back t ≥ 2.0, forward t ≥ 1.65 and positive after the main costs.
    private static string FirstReport(
        Options opts, SplitPeriods split, List<Row> rows, Instrument instrument)
    {
        var tick = instrument.TickValue;
        // Commission $1 plus the entry ticks plus 2 exit ticks; with a $12.50 tick and 4 entry
        // ticks that is 1 + 6 × 12.50 = $76.00.
        decimal Cost(int inTicks) => 1m + (inTicks + 2) * tick;

        // Per part, the first-minute trade of each event is priced in ticks; events with no tick
        // result are dropped; Atr is the move divided by the event's ATR, Gross the move in
        // dollars.
        List<(SurpriseEvent Event, double Atr, decimal Gross)> Results(string part) => rows
            .Where(r => r.Part == part)
            .Select(r => (Event: r.Event, Ticks: NewsSurpriseStudy.Ticks(r.Event, NewsSurpriseStudy.FirstMinute(r.Event))))
            .Where(x => x.Ticks is not null)
            .Select(x => (Event: x.Event, Atr: x.Ticks!.Value / x.Event.AtrTicks, Gross: x.Ticks!.Value * tick))
            .ToList();

        // Average gross minus cost; an empty list yields 0, which can never pass the > 0 test.
        decimal After(List<(SurpriseEvent Event, double Atr, decimal Gross)> x, int inTicks) =>
            x.Count == 0 ? 0m : x.Average(v => v.Gross) - Cost(inTicks);

        var back = Results(Back);
        var forward = Results(Forward);
        var backT = T(back.Select(x => x.Atr).ToArray());
        var forwardT = T(forward.Select(x => x.Atr).ToArray());
        // Confirmation needs all four conditions, each measured with the main 4-tick entry cost.
        var confirmed = backT >= 2.0 && forwardT >= 1.65 && After(back, 4) > 0m && After(forward, 4) > 0m;

        var md = new StringBuilder();
        md.AppendLine($"# Реакция первой минуты продолжается до пятой? — {opts.Root} (D-082)").AppendLine();
        md.AppendLine($"Бэктест {split.BackFrom:dd.MM.yyyy} – {split.BackTo:dd.MM.yyyy}, форвард {split.ForwardFrom:dd.MM.yyyy} – {split.ForwardTo:dd.MM.yyyy}; финальная часть не читалась. " +
            "Правила записаны до прогона (D-082): направление — куда цена ушла за 1-ю минуту после выхода; вход на закрытии 1-й минуты, выход на закрытии 5-й; 1 контракт. Издержки: комиссия $1, выход 2 тика, вход 4 тика (основные: $" +
            Cost(4).ToString("0.00", Ru) + "); для сравнения вход 2 и 8 тиков. Подтверждено, если на бэктесте t ≥ 2,0, на форварде t ≥ 1,65 и после основных издержек в плюсе в обеих частях.").AppendLine();
        md.AppendLine($"## Вердикт: {(confirmed ? "подтвердилось" : "не подтвердилось")}").AppendLine();
        md.AppendLine("| Часть | Сделок | Угадано | $ до издержек | После издержек: вход 2 тика | 4 тика (основные) | 8 тиков | t |");
        md.AppendLine("|---|---|---|---|---|---|---|---|");
        // "Угадано" counts trades with positive gross before costs, so it ignores the cost levels
        // shown in the next columns.
        foreach (var (part, results, t) in new[] { (Back, back, backT), (Forward, forward, forwardT) })
            md.AppendLine($"| {part} | {results.Count} | {Pct(results.Count(v => v.Gross > 0m), results.Count)} | {Usd(results.Count == 0 ? 0m : results.Average(v => v.Gross))} | {Usd(After(results, 2))} | {Usd(After(results, 4))} | {Usd(After(results, 8))} | {t:0.00} |");

        md.AppendLine().AppendLine("По силе первой минуты (ход в ATR; в вердикт не идёт):").AppendLine();
        md.AppendLine("| Часть | Первая минута | Сделок | $ после основных издержек | t |");
        md.AppendLine("|---|---|---|---|---|");
        foreach (var (part, results) in new[] { (Back, back), (Forward, forward) })
        {
            (string Label, double Low, double High)[] bands = [("< 0,5 ATR", 0, 0.5), ("0,5–1 ATR", 0.5, 1), ("≥ 1 ATR", 1, double.MaxValue)];
            foreach (var band in bands)
            {
                // The band measure is the absolute one-minute price change from Before in ATR,
                // bound inline with "is var m" so it is computed once per event.
                var inBand = results.Where(v => Math.Abs(v.Event.Price(1)!.Value - v.Event.Before) / v.Event.AtrTicks is var m && m >= band.Low && m < band.High).ToList();
                // Empty bands are left out of the table rather than printed with zeros.
                if (inBand.Count > 0) md.AppendLine($"| {part} | {band.Label} | {inBand.Count} | {Usd(After(inBand, 4))} | {T(inBand.Select(v => v.Atr).ToArray()):0.00} |");
            }
        }

        md.AppendLine().AppendLine("По группам (в вердикт не идёт):").AppendLine();
        md.AppendLine("| Группа | Бэктест: сделок | $ после основных издержек | t | Форвард: сделок | $ после основных издержек | t |");
        md.AppendLine("|---|---|---|---|---|---|---|");
        // A group seen only in one part still gets a row; the other part shows 0 trades, $0,00 and
        // t 0,00, because After and T return 0 on empty input.
        foreach (var group in back.Concat(forward).Select(x => x.Event.Group).Distinct().OrderBy(x => x))
        {
            var b = back.Where(v => v.Event.Group == group).ToList();
            var f = forward.Where(v => v.Event.Group == group).ToList();
            md.AppendLine($"| {group} | {b.Count} | {Usd(After(b, 4))} | {T(b.Select(v => v.Atr).ToArray()):0.00} | {f.Count} | {Usd(After(f, 4))} | {T(f.Select(v => v.Atr).ToArray()):0.00} |");
        }

        Console.WriteLine($"D-082 {opts.Root}: {(confirmed ? "confirmed" : "not confirmed")}, back t {backT:0.00}, forward t {forwardT:0.00}");
        return md.ToString();
    }

    /// <summary>
    /// int.MaxValue is the exit mark for the session close; any other mark prints as minutes after
    /// the release, e.g. 60 → "+60".
    /// </summary>
    private static string Mark(int m) => m == int.MaxValue ? "закрытие" : $"+{m}";

    /// <summary>
    /// Returns a dash when the denominator is zero, otherwise a whole-number percent; e.g. 7 of 20
    /// gives 35 % in Russian format.
    /// </summary>
    private static string Pct(int a, int b) => b == 0 ? "—" : ((double)a / b).ToString("P0", Ru);

    /// <summary>
    /// Negative amounts get a Unicode minus before the dollar sign and the absolute value is
    /// formatted, e.g. −12.5 → "−$12,50".
    /// </summary>
    private static string Usd(decimal v) => (v < 0m ? "−$" : "$") + Math.Abs(v).ToString("N2", Ru);

    /// <summary>
    /// Works on a sorted copy; an even count averages the two middle values, e.g. {3, 1, 2, 4} → (2
    /// + 3) / 2 = 2.5; an empty input gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(x => x).ToArray();
        return v.Length == 0 ? 0 : v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2;
    }

    private static List<(double Atr, decimal Gross)> Results(List<Row> rows, string part,
        Dictionary<string, int> good, string hypothesis, int exit, decimal tick)
    {
        var results = new List<(double Atr, decimal Gross)>();
        foreach (var row in rows.Where(r => r.Part == part))
        {
            // Picks the trade whose hypothesis name and exit both match; First throws if no trade
            // for the event matches, so callers must pass names and exits that exist in
            // NewsSurpriseStudy.Hypotheses.
            var trade = NewsSurpriseStudy.Trades(row.Event, good.GetValueOrDefault(row.Event.Group))
                .First(x => x.Hypothesis == hypothesis && x.Exit == exit);
            // Events whose trade has no tick result are skipped rather than counted as zero.
            if (NewsSurpriseStudy.Ticks(row.Event, trade) is not { } ticks) continue;
            results.Add((ticks / row.Event.AtrTicks, ticks * tick));
        }
        return results;
    }

    private static string Report(Options opts, SplitPeriods split, List<Row> rows,
        Dictionary<string, int> good, Instrument instrument)
    {
        var tick = instrument.TickValue;
        // Commission $1 plus 4 ticks, which the section 4 text splits as 2 on entry and 2 on exit.
        var cost = 1.00m + 4 * tick;
        // The threshold is asked for twice the test count, matching the two-sided wording printed
        // in section 4.
        var threshold = Optimizer.ChanceThreshold(2 * NewsSurpriseStudy.TestCount);

        var md = new StringBuilder();
        md.AppendLine($"# Что делает цена после выхода данных — {opts.Root}").AppendLine();
        md.AppendLine($"Бэктест {split.BackFrom:dd.MM.yyyy} – {split.BackTo:dd.MM.yyyy}, форвард {split.ForwardFrom:dd.MM.yyyy} – {split.ForwardTo:dd.MM.yyyy}; " +
            $"финальная часть ({split.FinalFrom:dd.MM.yyyy} – {split.FinalTo:dd.MM.yyyy}) не читалась. Новости — группы по умолчанию и заявки на пособие; " +
            "у каждой — её главная цифра (CPI — базовая месячная, NFP — рабочие места…). Факт и прогноз — календарь TradingView. Сюрприз = факт − прогноз; «в сюрпризах» — он, делённый на обычный сюрприз этой цифры по прошлым выпускам (нужно 8 прошлых). Цена до новости — закрытие минуты перед выходом; ATR — 14 пятиминутных свечей перед выходом. Все сделки — после выхода: вход на закрытии 5-й (или 15-й) минуты.").AppendLine();

        md.AppendLine("## 1. Выпуски").AppendLine();
        md.AppendLine("| Группа | Бэктест | Форвард | С сюрпризом (не ровно прогноз) | Размер в сюрпризах известен | Как рынок читает сюрприз «выше прогноза» (бэктест) |");
        md.AppendLine("|---|---|---|---|---|---|");
        // Groups are listed by total release count, largest first; sections 2 and 5 use the same
        // order.
        foreach (var g in rows.GroupBy(r => r.Event.Group).OrderByDescending(g => g.Count()))
        {
            var basis = good.GetValueOrDefault(g.Key);
            md.AppendLine($"| {g.Key} | {g.Count(r => r.Part == Back)} | {g.Count(r => r.Part == Forward)} | {Pct(g.Count(r => r.Event.Surprise != 0), g.Count())} | {Pct(g.Count(r => r.Event.Z != null), g.Count())} | {(basis > 0 ? "вверх" : basis < 0 ? "вниз" : "не понять")} |");
        }

        md.AppendLine().AppendLine("## 2. Как рынок читает данные в первые 5 минут").AppendLine();
        md.AppendLine("«Сходится» — доля выпусков с сюрпризом, где цена за 5 минут пошла туда, куда этот сюрприз обычно двигает рынок (знак — с бэктеста). t — насколько связь сюрприза и реакции отличима от нуля. Размах — средний ход за 5 минут в ATR.").AppendLine();
        md.AppendLine("| Группа | Часть | Выпусков с сюрпризом | Сходится | t | Размах 5 мин, ATR |");
        md.AppendLine("|---|---|---|---|---|---|");
        foreach (var g in rows.GroupBy(r => r.Event.Group).OrderByDescending(g => g.Count()))
            foreach (var part in new[] { Back, Forward })
            {
                // Only releases with a five-minute reaction and a nonzero surprise enter the
                // agreement test.
                var events = g.Where(r => r.Part == part && r.Event.Reaction is not null && r.Event.Surprise != 0).Select(r => r.Event).ToArray();
                var sign = good.GetValueOrDefault(g.Key);
                if (events.Length == 0) continue;
                // Each value is sign(surprise) × group sign (1 when unclear) × reaction / ATR, so
                // positive means the market moved the usual way; e.g. surprise +0.2, sign −1,
                // reaction −3 ticks, ATR 6 → (+1)(−1)(−3)/6 = +0.5, counted as agreeing.
                var values = events.Select(v => Math.Sign(v.Surprise) * (sign == 0 ? 1 : sign) * v.Reaction!.Value / v.AtrTicks).ToArray();
                md.AppendLine($"| {g.Key} | {part} | {events.Length} | {Pct(values.Count(v => v > 0), values.Length)} | {T(values):0.00} | {events.Average(v => Math.Abs(v.Reaction!.Value) / v.AtrTicks):0.0} |");
            }

        md.AppendLine().AppendLine("## 3. Куда цена уходит потом").AppendLine();
        md.AppendLine("Ход от цены до новости, в ATR (медиана модуля), и доля выпусков, где цена к этой минуте стоит по ту же сторону от цены до новости, что и через 5 минут.").AppendLine();
        md.AppendLine("| Часть | Выпусков | +1 мин | +5 | +15 | +30 | +60 | закрытие | Та же сторона в +15 | в +30 | в +60 | к закрытию |");
        md.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|");
        // Median of |price at the mark − Before| / ATR over the events that have a price at that
        // mark.
        string Move(int mark, SurpriseEvent[] e) => Median(e.Where(v => v.Price(mark) is not null)
            .Select(v => Math.Abs(v.Price(mark)!.Value - v.Before) / v.AtrTicks)).ToString("0.0", Ru);
        // Share of events whose price at the mark sits on the same side of Before as the sign of
        // their reaction; events without a price at the mark are left out of both counts.
        string Same(int mark, SurpriseEvent[] e) { var x = e.Where(v => v.Price(mark) is not null).ToArray(); return Pct(x.Count(v => Math.Sign(v.Price(mark)!.Value - v.Before) == Math.Sign(v.Reaction!.Value)), x.Length); }

        foreach (var part in new[] { Back, Forward })
        {
            // Events with a missing or zero reaction are excluded, so Same never compares against
            // a zero reaction sign.
            var e = rows.Where(r => r.Part == part && r.Event.Reaction is not (null or 0)).Select(r => r.Event).ToArray();
            md.AppendLine($"| {part} | {e.Length} | {Move(1, e)} | {Move(5, e)} | {Move(15, e)} | {Move(30, e)} | {Move(60, e)} | {Move(int.MaxValue, e)} | {Same(15, e)} | {Same(30, e)} | {Same(60, e)} | {Same(int.MaxValue, e)} |");
        }

        md.AppendLine().AppendLine("## 4. Гипотезы: вход после новости").AppendLine();
        md.AppendLine($"Гипотезы заданы до просмотра данных; проверок {NewsSurpriseStudy.TestCount}. Признано преимуществом, только если: на бэктесте |t| ≥ {threshold.ToString("0.00", Ru)} " +
            $"(5 % на все проверки, в обе стороны); на форварде тот же знак и t ≥ 1,65; после издержек (${cost.ToString("0.00", Ru)} на контракт: комиссия и 2 тика на входе и на выходе) — в плюсе в обеих частях. " +
            "Знак t: плюс — сделка в сторону гипотезы, минус — выгоднее обратная. t считается по ходу в ATR (чтобы тихие и бурные годы весили одинаково), $ — по 1 контракту.").AppendLine();
        md.AppendLine("| Гипотеза | Вход → выход | Бэктест: сделок | угадано | $ после издержек | t | Форвард: сделок | угадано | $ после издержек | t | Итог |");
        md.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
        var verdicts = new List<string>();
        // Each hypothesis carries one entry minute and several exits; every (hypothesis, exit)
        // pair is one row and one test.
        foreach (var (name, entry, exits) in NewsSurpriseStudy.Hypotheses)
            foreach (var exit in exits)
            {
                var backResults = Results(rows, Back, good, name, exit, tick);
                var forwardResults = Results(rows, Forward, good, name, exit, tick);
                var backT = T(backResults.Select(x => x.Atr).ToArray());
                var forwardT = T(forwardResults.Select(x => x.Atr).ToArray());
                // The backtest t sign fixes the trade side: negative means the opposite trade is
                // tested, and the forward part is judged in that same side; when backT is 0 both
                // nets are −cost and the row cannot pass.
                var sign = Math.Sign(backT);
                var backNet = backResults.Count == 0 ? 0m : sign * backResults.Average(x => x.Gross) - cost;
                var forwardNet = forwardResults.Count == 0 ? 0m : sign * forwardResults.Average(x => x.Gross) - cost;
                // All four conditions must hold: backtest |t| over the threshold, forward t ≥ 1.65
                // in the backtest's direction, and both sign-adjusted nets above zero.
                var passed = Math.Abs(backT) >= threshold && forwardT * sign >= 1.65 && backNet > 0m && forwardNet > 0m;
                var label = $"+{entry} → {Mark(exit)}";
                if (passed) verdicts.Add(name + ", " + label + (sign < 0 ? " — в обратную сторону" : ""));
                // The $ columns show the average in the hypothesis direction as stated, while
                // passed uses the sign-adjusted nets; the last column separates a full pass from
                // backtest-only significance.
                md.AppendLine($"| {name} | {label} | {backResults.Count} | {Pct(backResults.Count(x => x.Gross > 0m), backResults.Count)} | {Usd(backResults.Count == 0 ? 0m : backResults.Average(x => x.Gross) - cost)} | {backT:0.00} | {forwardResults.Count} | {Pct(forwardResults.Count(x => x.Gross > 0m), forwardResults.Count)} | {Usd(forwardResults.Count == 0 ? 0m : forwardResults.Average(x => x.Gross) - cost)} | {forwardT:0.00} | {(passed ? "✓ преимущество" : Math.Abs(backT) >= threshold ? "✗ не подтвердилось" : "—")} |");
            }

        md.AppendLine().AppendLine("## 5. По группам — только для просмотра (в вердикт не идёт: по 15–60 выпусков на группу — мало)").AppendLine();
        md.AppendLine("| Группа | H1 (+5 → закрытие): t бэктест / форвард | H2 (+5 → закрытие): t бэктест / форвард | H1 (+5 → +60): t бэктест / форвард |");
        md.AppendLine("|---|---|---|---|");
        foreach (var g in rows.GroupBy(r => r.Event.Group).OrderByDescending(g => g.Count()))
        {
            var list = g.ToList();
            // Hypothesis names here must match NewsSurpriseStudy.Hypotheses exactly, because
            // Results looks trades up by name.
            md.AppendLine($"| {g.Key} | {BackForwardT("H1. Реакция первых 5 мин продолжается", int.MaxValue, list)} | {BackForwardT("H2. Дрейф в сторону сюрприза", int.MaxValue, list)} | {BackForwardT("H1. Реакция первых 5 мин продолжается", 60, list)} |");
        }

        md.AppendLine().AppendLine("## Вывод").AppendLine();
        md.AppendLine(verdicts.Count > 0
            ? $"Прошли все условия: {string.Join("; ", verdicts)}. Это кандидаты в стратегию: дальше — правила входа и выхода, проверка в тестере с исполнением, Discovery, финальная часть истории."
            : $"Ни одна из {NewsSurpriseStudy.TestCount} проверок не прошла все условия: устойчивого преимущества во входе после новости по этим гипотезам на {opts.Root} не найдено.");
        return md.ToString();

        // Local function placed after the return statement; it reuses good and tick from the
        // enclosing method.
        string BackForwardT(string hypothesis, int exit, List<Row> group) =>
            $"{T(Results(group, Back, good, hypothesis, exit, tick).Select(x => x.Atr).ToArray()):0.00} / {T(Results(group, Forward, good, hypothesis, exit, tick).Select(x => x.Atr).ToArray()):0.00}";
    }

    private static string FinalReport(Options opts, SplitPeriods split, List<Row> rows, Dictionary<string, int> good, Instrument instrument)
    {
        var tick = instrument.TickValue;
        decimal cost = 1m + 4 * tick;

        var trades = new List<(SurpriseEvent Event, double Atr, decimal Net)>();
        foreach (var row in rows.Where(r => r.Part == Final))
        {
            // The final check takes one trade per release from AgainstSurprise, given the group
            // sign learned on the backtest.
            var chosen = NewsSurpriseStudy.AgainstSurprise(row.Event, good.GetValueOrDefault(row.Event.Group));
            if (NewsSurpriseStudy.Ticks(row.Event, chosen) is not { } ticks) continue;
            // Net is the dollar result of one contract minus the fixed cost per trade.
            trades.Add((row.Event, ticks / row.Event.AtrTicks, ticks * tick - cost));
        }

        var t = T(trades.Select(x => x.Atr).ToArray());
        var mean = trades.Count == 0 ? 0m : trades.Average(x => x.Net);
        // Needs at least two trades, t ≥ 1.65 and a positive mean net; this is a one-sided test in
        // the stated direction only.
        var pass = trades.Count > 1 && t >= 1.65 && mean > 0m;

        var md = new StringBuilder();
        md.AppendLine($"# Одна проверка на финальной части — {opts.Root} (D-081)").AppendLine();
        md.AppendLine($"Финальная часть {split.FinalFrom:dd.MM.yyyy} – {split.FinalTo:dd.MM.yyyy}. Гипотеза и критерий записаны до прогона (D-081): вход на закрытии 5-й минуты после выхода " +
            $"против направления сюрприза (знаки групп — с бэктеста: {string.Join(", ", good.OrderBy(g => g.Key).Select(g => g.Key + " " + (g.Value > 0 ? "↑" : g.Value < 0 ? "↓" : "—")))}), " +
            $"выход в 16:00, 1 контракт, издержки ${cost.ToString("0.00", Ru)}. Подтверждено, если t ≥ 1,65 и результат после издержек > 0.").AppendLine();
        md.AppendLine($"## Вердикт: {(pass ? "подтвердилось" : "не подтвердилось")}").AppendLine();
        md.AppendLine("| Сделок | Угадано | $ на сделку после издержек | Итог | t |");
        md.AppendLine("|---|---|---|---|---|");
        // The hit rate adds the cost back, so it counts trades with positive gross before costs.
        md.AppendLine($"| {trades.Count} | {Pct(trades.Count(x => x.Net + cost > 0m), trades.Count)} | {Usd(mean)} | {Usd(trades.Sum(x => x.Net))} | {t:0.00} |");

        md.AppendLine().AppendLine("По группам (в вердикт не идёт):").AppendLine();
        md.AppendLine("| Группа | Сделок | $ на сделку после издержек | t |");
        md.AppendLine("|---|---|---|---|");
        foreach (var g in trades.GroupBy(x => x.Event.Group).OrderByDescending(g => g.Count()))
            md.AppendLine($"| {g.Key} | {g.Count()} | {Usd(g.Average(x => x.Net))} | {T(g.Select(x => x.Atr).ToArray()):0.00} |");

        md.AppendLine().AppendLine("По кварталам (в вердикт не идёт):").AppendLine();
        md.AppendLine("| Квартал | Сделок | Итог |");
        md.AppendLine("|---|---|---|");
        // Quarter = (month − 1) / 3 + 1 with integer division, e.g. August → 7 / 3 + 1 = 3; keys
        // start with the year, so string order is chronological.
        foreach (var q in trades.GroupBy(x => $"{x.Event.Date.Year} Q{(x.Event.Date.Month - 1) / 3 + 1}").OrderBy(q => q.Key))
            md.AppendLine($"| {q.Key} | {q.Count()} | {Usd(q.Sum(x => x.Net))} |");

        Console.WriteLine($"D-081: {(pass ? "confirmed" : "not confirmed")}, {trades.Count} trades, t {t:0.00}, {mean:0.00} $/trade after costs");
        return md.ToString();
    }

    /// <summary>
    /// One-sample t of the mean against zero: mean / (sample SD / √n), using n − 1 in the variance;
    /// e.g. {1, 2, 3} gives mean 2, SD 1, t = 2 / (1 / √3) ≈ 3.46; fewer than two values or zero
    /// spread return 0.
    /// </summary>
    private static double T(IReadOnlyList<double> x)
    {
        if (x.Count < 2) return 0;
        var mean = x.Average();
        var sd = Math.Sqrt(x.Sum(v => (v - mean) * (v - mean)) / (x.Count - 1));
        return sd > 0 ? mean / (sd / Math.Sqrt(x.Count)) : 0;
    }
}
