/*
 * Builds a fixed grid of intraday entry variants, scores each one per trading day from scan
 * places, and then measures whether the variants that did best over a past window also do better
 * than average over the following days. Days runs Day for every variant over each trading date's
 * span of places, calling back into the caller's market and order functions, and fills a
 * [variant][day] grid where NaN means unknown and 0 means no entry. Measure takes that grid,
 * places choice dates every Hold days with Schedule, scores each window with Edge, and repeats the
 * scoring on days shuffled within the back and forward parts to get a baseline. Lower and Upper
 * binary-search the dates array, so places must arrive in date order.
 */
namespace FuturesTester.Web.Research;

using FuturesTester.Data.Calendar;
using FuturesTester.Engine.Sessions;

/// <summary>
/// Исследование совокупности условий. <c>fade</c> — заявка лимита на уровне
/// выбранного периода; <c>breakout</c> — заявка стоп-лимита на уровне;
/// <c>with</c> и <c>against</c> заходят рыночной по движению рынка или против
/// него, <c>trap</c> — рыночной по закрытой ловушке. Выбор лучших вариантов по
/// прошлому окну сравнивается с тем же выбором на перемешанных днях.
/// </summary>
public static class RegimeResearch
{
    /// <summary>
    /// Minutes an unfilled order counts as waiting: Day skips any new placement until the end of
    /// the placing minute plus this many minutes.
    /// </summary>
    public const int OrderLifetime = 60;

    /// <summary>
    /// The order here sets both the variant enumeration and the per-family columns in Quarters. Day
    /// treats any family other than fade, breakout, with and against as trap.
    /// </summary>
    public static readonly string[] Families = ["fade", "breakout", "with", "against", "trap"];

    /// <summary>
    /// Half-open New York time ranges checked against DecidedAt. They are adjacent, so a decision
    /// time from 9:30 up to but not including 16:00 falls in exactly one key.
    /// </summary>
    private static readonly (string Key, TimeOnly From, TimeOnly To)[] HoursSet =
    [
        ("am", new TimeOnly(9, 30), new TimeOnly(11, 0)),
        ("mid", new TimeOnly(11, 0), new TimeOnly(14, 0)),
        ("pm", new TimeOnly(14, 0), new TimeOnly(16, 0)),
    ];

    /// <summary>
    /// Compared by exact string against the level periods in LevelOnItsWay. Its lowercased first
    /// letter (d, w or m) becomes the key suffix.
    /// </summary>
    private static readonly string[] Periods = ["Daily", "Weekly", "Monthly"];

    /// <summary>Варианты: интервал часов × семейство × сторона × период уровня
    /// (период — только у семейств с заявкой).</summary>
    public static IReadOnlyList<RegimeVariant> Variants()
    {
        var list = new List<RegimeVariant>();

        // Gives 3 hour ranges × (2 order families × 2 sides × 3 periods + 3 market families × 2
        // sides) = 3 × 18 = 54 variants, with keys such as "fade-buy-d-am" or "with-sell-pm".
        foreach (var (key, from, to) in HoursSet)
            foreach (var family in Families)
                foreach (var side in new[] { +1, -1 })
                    foreach (var period in family is "fade" or "breakout" ? Periods : new string?[] { null })
                        list.Add(new RegimeVariant(
                            $"{family}-{(side > 0 ? "buy" : "sell")}{(period is null ? "" : "-" + char.ToLowerInvariant(period[0]))}-{key}",
                            family, side, period, key, from, to));

        // The key string is the only name a variant has in the output (see Choices), so each key
        // must stay unique across the four loops.
        return list;
    }

    // ---- исход ----

    /// <summary>В какой момент по Нью-Йорку исполняется выбор: в конце минуты
    /// места.</summary>
    public static TimeOnly DecidedAt(ScanPlace p)
        => TimeOnly.FromDateTime(TradingCalendar.ToNewYork(p.TimeMs + SessionCalendar.MinuteMs));

    /// <summary>Исход варианта за день по местам <c>[from, to)</c>: приращение,
    /// если вход состоялся; NaN, если вход упёрся в ограничение или заявка узнана;
    /// 0 без входа. После выставленной и не исполненной заявки новые места
    /// просматриваются только через <see cref="OrderLifetime"/> баров.</summary>
    private static (double Move, bool Traded) Day(
        RegimeVariant x,
        IReadOnlyList<ScanPlace> places, int from, int to,
        IReadOnlyDictionary<long, int> trapAt,
        Func<int, int, (double Move, bool Blocked)> market,
        Func<int, int, string, double, (double Move, bool Traded, bool Unresolved)> order)
    {
        var live = long.MinValue;                   // до этого времени ждёт выставленная заявка

        // Returns on the first entry, so a variant makes at most one trade a day. Places whose
        // decision time falls outside the variant's hours are skipped without ending the day.
        for (int i = from; i < to; i++)
        {
            var p = places[i];
            var decided = DecidedAt(p);
            if (decided < x.From || decided >= x.To) continue;

            bool fires, isLimit;
            switch (x.Family)
            {
                case "fade" or "breakout":
                    // While an earlier order is still live, no new one is placed. An order that
                    // was neither filled nor unresolved only moves this wait forward.
                    if (p.TimeMs < live) continue;
                    isLimit = x.Family == "fade";
                    // Fade uses a limit order and breakout a stop order at the same period's
                    // level. When no level stands on the required side, the place is passed over
                    // and the day goes on.
                    var offset = LevelOnItsWay(p, x.Side, isLimit ? "limit" : "stop", x.Period);
                    if (offset is null) continue;
                    var placed = order(i, x.Side, isLimit ? "limit" : "stop", offset.Value);
                    // An unresolved order makes the whole day unknown (NaN), the same as a blocked
                    // entry, so KnownSum later fills it from the known days instead of counting it
                    // as zero.
                    if (placed.Unresolved) return (double.NaN, false);
                    // A filled order ends the day. A NaN move from the fill is still treated as
                    // unknown rather than as a trade.
                    if (placed.Traded)
                        return double.IsNaN(placed.Move) ? (double.NaN, false) : (placed.Move, true);
                    // Example: an order placed on the minute that starts at 10:00 blocks new
                    // placements until 11:01, one minute for the bar itself plus 60 minutes of
                    // lifetime.
                    live = p.TimeMs + SessionCalendar.MinuteMs + OrderLifetime * SessionCalendar.MinuteMs;
                    continue;
                // A place without a 60-bar move (null) never fires. A move of exactly zero has
                // sign 0, so it fires for neither side.
                case "with":    fires = p.Market.Move60 is { } mv && Math.Sign(mv) == x.Side; break;
                case "against": fires = p.Market.Move60 is { } ma && Math.Sign(ma) == -x.Side; break;
                // For trap, the place's start time must be a key in trapAt whose value equals the
                // variant's side (+1 or -1).
                default:
                    fires = trapAt.TryGetValue(p.TimeMs, out var s) && s == x.Side;
                    break;
            }
            if (!fires) continue;

            // For the market families the first firing place ends the day even when the entry is
            // blocked, and the whole day becomes NaN instead of moving on to a later place.
            var res = market(i, x.Side);
            return !res.Blocked && !double.IsNaN(res.Move) ? (res.Move, true) : (double.NaN, false);
        }

        // Zero marks a day without an entry. Totals and KnownSum count it as a known value, unlike
        // NaN.
        return (0d, false);
    }

    /// <summary>Первый уровень с выбранным периодом, стоящий на нужной стороне:
    /// для лимитной — ниже при покупке и выше при продаже, для стоп-лимитной —
    /// наоборот.</summary>
    public static double? LevelOnItsWay(ScanPlace p, int side, string kind, string period)
    {
        var levels = p.Levels;
        // With no levels on a place, no order family can enter there.
        if (levels is null) return null;

        for (int k = 0; k < levels.Offsets.Length; k++)
        {
            var o = levels.Offsets[k];
            // Zero offsets are skipped because they stand on neither side of the price.
            if (levels.Periods[k] != period || o == 0) continue;
            // The sign of side × offset picks the side. A buy limit needs a negative offset (below
            // the price) and a sell limit a positive one; stop orders need the reverse. Example:
            // offsets [+3, -2] for a buy limit return -2.
            if (kind == "limit" ? side * o < 0 : side * o > 0) return o;
        }

        return null;
    }

    // ---- выбор ----

    /// <summary>Результаты всех вариантов по торговым дням, начиная с первого места
    /// с готовыми уровнями.</summary>
    /// <param name="market">Исполнение рыночного входа: приращение и то, упёрлась ли
    /// цена в ограничение.</param>
    /// <param name="order">Выставление заявки: приращение, исполнилась ли она и узнана
    /// ли.</param>
    public static RegimeDays Days(
        IReadOnlyList<RegimeVariant> variants,
        IReadOnlyList<ScanPlace> places,
        IReadOnlyDictionary<long, int> trapAt,
        Func<int, int, (double Move, bool Blocked)> market,
        Func<int, int, string, double, (double Move, bool Traded, bool Unresolved)> order)
    {
        // Places before the first one with levels ready are dropped, so the day grid starts at
        // that trading date.
        var firstReady = 0;
        while (firstReady < places.Count && !places[firstReady].Market.LevelsReady) firstReady++;

        // Dates keep their order of first appearance, and Lower and Upper later binary-search this
        // array, so it must be ascending.
        var dates = places.Skip(firstReady).Select(p => p.TradingDate).Distinct().ToArray();
        var dayOf = dates.Select((d, i) => (d, i)).ToDictionary(x => x.d, x => x.i);
        var spans = new (int From, int To)[dates.Length];
        for (int i = firstReady; i < places.Count; i++)
        {
            var d = dayOf[places[i].TradingDate];
            // To == 0 marks a date not seen yet, since any set To is at least 1. The span then
            // runs from the date's first place to just past its last one.
            if (spans[d].To == 0) spans[d].From = i;
            spans[d].To = i + 1;
        }

        var r = variants.Select(_ => new double[dates.Length]).ToArray();
        var traded = variants.Select(_ => new bool[dates.Length]).ToArray();

        // Each parallel iteration writes only its own variant's rows, so the result arrays need no
        // locking. market and order are called from several threads at once.
        Parallel.For(0, variants.Count, v =>
        {
            var x = variants[v];
            for (int d = 0; d < dates.Length; d++)
            {
                var (m, t) = Day(x, places, spans[d].From, spans[d].To, trapAt, market, order);
                r[v][d] = m;
                traded[v][d] = t;
            }
        });

        return new RegimeDays(dates, r, traded);
    }

    /// <summary>
    /// Сравнивает средний будущий результат лучших по прошлому окну вариантов со
    /// средним по всем — на обучении и на проверке — и с тем же выбором на днях,
    /// перемешанных внутри каждой части.
    /// </summary>
    public static RegimeResult Measure(
        IReadOnlyList<RegimeVariant> variants,
        RegimeDays days,
        HistoryParts parts,
        RegimeOptions options)
    {
        // Top must be below the variant count; otherwise the top group would equal the whole set
        // and every edge would be zero.
        if (options.Windows.Count == 0 || options.Windows.Any(w => w < 1) || options.Hold < 1 || options.Top < 1 || options.Top >= variants.Count)
            throw new ArgumentException("Окна и срок — целые дни больше нуля; выбранных меньше, чем вариантов");

        var dates = days.Dates;
        var n = dates.Length;
        var backEnd = Upper(dates, parts.BackTo);                 // строк <= конца прошлого
        var fwdEnd = Upper(dates, parts.ForwardTo);               // строк <= конца будущего

        // backEnd is the number of days dated on or before BackTo. Zero means there is nothing to
        // learn from, so an empty result with a message comes back.
        if (n == 0 || backEnd == 0)
        {
            return new(parts.BackFrom, parts.BackTo,
                parts.ForwardFrom, parts.ForwardTo, 0, options.Hold, options.Top, 0, null, null,
                Array.Empty<RegimeWindow>(), Array.Empty<RegimeChoice>(), Array.Empty<RegimeQuarter>(),
                Array.Empty<RegimeVariantRow>(), "Нет дней с готовыми уровнями до конца обучения.");
        }

        // Первый день, у которого есть прошлое именно такой длины: с него совпадают
        // все окна, и заодно никакое окно не начнётся с дней сбора.
        var firstBackDate = dates[0].AddDays(options.Windows.Max());

        // Back choices start only once the longest window has fully elapsed after the first day,
        // so every window is scored on the same choice dates.
        var backChoices = Schedule(firstBackDate, parts.BackTo, options.Hold);
        var fwdChoices  = Schedule(parts.ForwardFrom, parts.ForwardTo, options.Hold);

        var r        = days.R;
        var identity = Enumerable.Range(0, n).ToArray();

        // These edges use the days in their true order and are the values the shuffled runs are
        // tested against.
        var actual = options.Windows.Select(w => (Back: Edge(r, dates, identity, backChoices, w, options, parts.BackTo),
                                                  Forward: Edge(r, dates, identity, fwdChoices, w, options, parts.ForwardTo))).ToArray();

        var bestBack = new double[options.Shuffles];        // лучший результат по окнам
        var bestFwd  = new double[options.Shuffles];        // на каждую перестановку
        var beatBack = new int[options.Windows.Count];
        var beatFwd  = new int[options.Windows.Count];
        object gate = new();

        Parallel.For(0, options.Shuffles, () => (Back: new int[options.Windows.Count],
                                                 Forward: new int[options.Windows.Count]), (s, _, local) =>
        {
            // Each shuffle's seed depends only on Seed and its index, so results repeat across
            // runs whatever the thread scheduling.
            var rng = new Random(options.Seed * 100_003 + s);
            var order = (int[])identity.Clone();
            // Days are shuffled only within the back part and within the forward part, so no day
            // crosses between parts. Days after fwdEnd stay in place.
            Shuffle(order, 0, backEnd, rng);
            Shuffle(order, backEnd, fwdEnd, rng);

            var (maxBack, maxFwd) = (double.NegativeInfinity, double.NegativeInfinity);
            for (int w = 0; w < options.Windows.Count; w++)
            {
                var eb = Edge(r, dates, order, backChoices, options.Windows[w], options, parts.BackTo, ranks: false).Edge;
                var ef = Edge(r, dates, order, fwdChoices,  options.Windows[w], options, parts.ForwardTo, ranks: false).Edge;

                if (eb is { } b)
                {
                    maxBack = Math.Max(maxBack, b);
                    // A null actual edge makes the lifted comparison false, so such a window
                    // collects no counts. Counts go to thread-local arrays that the final delegate
                    // merges under the lock.
                    if (b >= actual[w].Back.Edge) local.Back[w]++;
                }
                if (ef is { } f)
                {
                    maxFwd = Math.Max(maxFwd, f);
                    if (f >= actual[w].Forward.Edge) local.Forward[w]++;
                }
            }

            bestBack[s] = maxBack;
            bestFwd[s]  = maxFwd;
            return local;
        }, local => { lock (gate) { for (int w = 0; w < local.Back.Length; w++) { beatBack[w] += local.Back[w]; beatFwd[w] += local.Forward[w]; } } });

        // Each shuffle contributes its best edge over all windows. A window's back edge must
        // therefore beat the shuffled best of any window, not only of its own.
        var backPct = Percentile95(bestBack);
        var fwdPct  = Percentile95(bestFwd);

        var rows = options.Windows.Select((w, k) =>
        {
            // Share is the fraction of shuffles whose edge was at least the actual one. It is null
            // when there is no actual edge or no shuffles.
            var back    = actual[k].Back    with { Share = actual[k].Back.Edge    is { } e1 && options.Shuffles > 0 ? Math.Round((double)beatBack[k] / options.Shuffles, 4) : null };
            var forward = actual[k].Forward with { Share = actual[k].Forward.Edge is { } e2 && options.Shuffles > 0 ? Math.Round((double)beatFwd[k]  / options.Shuffles, 4) : null };

            // A window counts as beating chance only if its back edge exceeds the 95th percentile
            // of the shuffled bests and its forward edge is above zero.
            bool beats = back.Edge is { } b && backPct is { } bp && b > bp
                      && forward.Edge is { } f && f > 0;

            return new RegimeWindow(w, back, forward, beats, Years(r, dates, identity, backChoices, fwdChoices, w, options, parts));
        }).ToList();

        // The per-date list of picks is built for the first window only.
        var choices = Choices(variants, r, dates, backChoices, fwdChoices, options.Windows[0], options, parts);

        // Totals per variant cover day indices [0, backEnd) and [backEnd, fwdEnd), so days after
        // ForwardTo are left out.
        var perVariant = variants.Select((x, v) => new RegimeVariantRow(x, Totals(days, v, 0, backEnd), Totals(days, v, backEnd, fwdEnd))).ToList();
        var quarters   = Quarters(variants, r, dates, fwdEnd, parts);

        // An empty back schedule means the first day plus the longest window already lies past
        // BackTo.
        var note = backChoices.Count == 0
            ? $"До {parts.BackTo:dd.MM.yyyy} не набирается {options.Windows.Max()} дней прошлого: на обучении выбирать не из чего."
            : null;

        return new RegimeResult(
            dates[0], parts.BackTo, parts.ForwardFrom, parts.ForwardTo,
            fwdEnd, options.Hold, options.Top, options.Shuffles, backPct, fwdPct, rows, choices, quarters, perVariant, note);
    }

    public static List<DateOnly> Schedule(DateOnly from, DateOnly to, int hold)
    {
        var o = new List<DateOnly>();
        // Choice dates run every hold days from the start, with the end included. Example: from
        // March 1 with hold 5 gives March 1, 6, 11 and so on up to the end.
        for (var c = from; c <= to; c = c.AddDays(hold)) o.Add(c);
        return o;
    }

    public static RegimeEdge Edge(
        double[][] r, DateOnly[] dates, int[] order,
        IReadOnlyList<DateOnly> choices, int window, RegimeOptions options,
        DateOnly partEnd, bool ranks = true)
    {
        var variants = r.Length;
        int counted = 0, ranked = 0;
        double sum = 0, rankSum = 0, learn = 0, next = 0;

        var known = new double[variants];
        var forward = new double[variants];

        foreach (var c in choices)
        {
            // The past window covers the days dated from c minus window up to but not including c.
            // Example: window 20 and c = March 21 use days from March 1 to March 20.
            var pFrom = Lower(dates, c.AddDays(-window));
            var pTo   = Lower(dates, c);
            var decidedBy = c.AddDays(options.Hold - 1);
            var nFrom = pTo;
            // The forward span runs from c through c + Hold − 1, cut at the part's end so a choice
            // never reads days of the next part.
            var nTo   = Upper(dates, decidedBy < partEnd ? decidedBy : partEnd);
            // A choice with no days on either side is skipped and does not count toward the
            // average.
            if (pTo <= pFrom || nTo <= nFrom) continue;

            // order maps positions to day columns. A shuffled order swaps which day's results sit
            // at each position while the date bounds stay fixed.
            for (int v = 0; v < variants; v++) { known[v] = KnownSum(r[v], order, pFrom, pTo); forward[v] = KnownSum(r[v], order, nFrom, nTo); }

            var top = Best(known, options.Top);
            var meanTop  = top.Average(v => forward[v]);
            var meanAll  = forward.Average();

            // The edge per choice is the forward mean of the top variants minus the forward mean
            // of all of them. The returned edge averages this over the counted choices.
            sum += meanTop - meanAll;
            learn += meanTop; next += meanAll;
            counted++;

            if (ranks && Spearman(known, forward) is { } rho) { rankSum += rho; ranked++; }
        }

        // learn and next are the summed top and overall forward means, not averages. The Share
        // field is left null for Measure to fill.
        return new RegimeEdge(
            counted, counted == 0 ? null : Math.Round(sum / counted, 4),
            ranked == 0 ? null : Math.Round(rankSum / ranked, 4),
            Math.Round(learn, 3), Math.Round(next, 3), null);
    }

    /// <summary>
    /// Sorts by value, largest first, and breaks ties by lower index. Example: values [1, 3, 3]
    /// with k = 2 give [1, 2].
    /// </summary>
    public static int[] Best(double[] values, int k)
        => Enumerable.Range(0, values.Length).OrderByDescending(v => values[v]).ThenBy(v => v).Take(k).ToArray();

    public static double? Spearman(double[] a, double[] b)
    {
        // This is the Pearson correlation of the two rank arrays, which assumes a and b have the
        // same length.
        var ra = Ranks(a); var rb = Ranks(b);
        var ma = ra.Average(); var mb = rb.Average();

        double num = 0, da = 0, db = 0;
        for (int i = 0; i < a.Length; i++)
        {
            num += (ra[i] - ma) * (rb[i] - mb);
            da  += (ra[i] - ma) * (ra[i] - ma);
            db  += (rb[i] - mb) * (rb[i] - mb);
        }

        // When every value on one side is equal, that side has no rank spread and no correlation
        // is defined.
        return da == 0 || db == 0 ? null : num / Math.Sqrt(da * db);
    }

    private static double[] Ranks(double[] x)
    {
        // Равные значения получают средний ранг, как у Спирмена.
        var order = Enumerable.Range(0, x.Length).OrderBy(i => x[i]).ToArray();
        var rank = new double[x.Length];

        // Ranks are zero-based. Example: [5, 1, 5] sorts to indices [1, 0, 2], so the 1 gets rank
        // 0 and both 5s share (1 + 2) / 2 = 1.5.
        for (int i = 0; i < order.Length;)
        {
            int j = i;
            while (j + 1 < order.Length && x[order[j + 1]] == x[order[i]]) j++;
            for (int k = i; k <= j; k++) rank[order[k]] = (i + j) / 2.0;
            i = j + 1;
        }

        return rank;
    }

    // ---- разбивки ----

    private static List<RegimeYear> Years(
        double[][] r, DateOnly[] dates, int[] order, List<DateOnly> back, List<DateOnly> fwd,
        int window, RegimeOptions options, HistoryParts parts)
    => back.Concat(fwd).Select(c => c.Year).Distinct().Select(year =>
    {
        // Years follow the choice date, so a forward span that starts in late December still
        // counts toward the year it was chosen in.
        var b = Edge(r, dates, order, back.Where(c => c.Year == year).ToList(), window, options, parts.BackTo, ranks: false);
        var f = Edge(r, dates, order, fwd.Where(c => c.Year == year).ToList(), window, options, parts.ForwardTo, ranks: false);

        var choices = b.Choices + f.Choices;
        // With both parts present the yearly edge is weighted by each part's choice count. With
        // only one part it is that part's edge.
        var avg = choices == 0 ? null
            : b.Edge is { } be && f.Edge is { } fe ? Math.Round((be * b.Choices + fe * f.Choices) / choices, 4)
            : b.Edge ?? f.Edge;

        return new RegimeYear(year, choices, avg);
    }).ToList();

    private static List<RegimeChoice> Choices(
        IReadOnlyList<RegimeVariant> variants, double[][] r, DateOnly[] dates,
        List<DateOnly> back, List<DateOnly> fwd, int window, RegimeOptions options, HistoryParts parts)
    {
        // Picks here always use the true day order, matching the actual edges rather than the
        // shuffled ones.
        var identity = Enumerable.Range(0, dates.Length).ToArray();
        var list = new List<RegimeChoice>();
        foreach (var (c, part, partEnd) in back.Select(c => (c, "back", parts.BackTo))
                                      .Concat(fwd.Select(c => (c, "forward", parts.ForwardTo))))
        {
            var pFrom = Lower(dates, c.AddDays(-window));
            var pTo   = Lower(dates, c);
            var decidedBy = c.AddDays(options.Hold - 1);
            var nFrom = pTo;
            var nTo   = Upper(dates, decidedBy < partEnd ? decidedBy : partEnd);
            if (pTo <= pFrom || nTo <= nFrom) continue;

            var known   = r.Select(row => KnownSum(row, identity, pFrom, pTo)).ToArray();
            var forward = r.Select(row => KnownSum(row, identity, nFrom, nTo)).ToArray();

            var top = Best(known, options.Top);
            list.Add(new RegimeChoice(
                c, part,
                top.Select(v => variants[v].Key).ToList(),
                Math.Round(top.Average(v => forward[v]), 3),
                Math.Round(forward.Average(), 3)));
        }

        return list;
    }

    private static List<RegimeQuarter> Quarters(IReadOnlyList<RegimeVariant> variants, double[][] r, DateOnly[] dates, int end, HistoryParts parts)
    {
        var list = new List<RegimeQuarter>();

        // "Год-Qn" по порядку, в котором они идут, не по имени.
        foreach (var g in Enumerable.Range(0, end).GroupBy(d => (dates[d].Year, (dates[d].Month - 1) / 3 + 1)))
        {
            var perFamily = new Dictionary<string, double>();
            foreach (var f in Families)
            {
                var familyVariants = Enumerable.Range(0, variants.Count).Where(v => variants[v].Family == f).ToArray();
                var span = g.ToArray();
                // The quarter's day indices serve as the order array, so KnownSum sums exactly
                // those days and fills their NaNs. The family value is the mean of that sum over
                // the family's variants.
                perFamily[f] = Math.Round(familyVariants.Average(v => KnownSum(r[v], span, 0, span.Length)), 3);
            }

            var last = dates[g.Last()];
            // Example: a day in May gives (5 − 1) / 3 + 1 = Q2. A quarter is "forward" if it
            // starts after BackTo and "both" if only its last day does.
            list.Add(new RegimeQuarter(
                $"{g.Key.Year} Q{g.Key.Item2}",
                dates[g.First()] > parts.BackTo ? "forward" : last > parts.BackTo ? "both" : "back",
                perFamily));
        }

        return list;
    }

    private static RegimeTotals Totals(RegimeDays days, int v, int from, int to)
    {
        int counted = 0, blocked = 0;
        double sum = 0;
        for (int d = from; d < to; d++)
        {
            // NaN days are counted as blocked, and untraded zero days are skipped, so sum and
            // count cover filled entries only.
            if (double.IsNaN(days.R[v][d])) { blocked++; continue; }
            if (!days.Traded[v][d]) continue;
            counted++;
            sum += days.R[v][d];
        }

        return new(counted, Math.Round(sum, 3), blocked);
    }

    // ---- суммы ----

    /// <summary>Сумма по дням <c>[from, to)</c> в порядке <paramref name="order"/>:
    /// дни с неизвестным итогом (NaN) заполняются средним по известным, так что
    /// пропуски не уменьшают сумму. Без известных дней — 0.</summary>
    public static double KnownSum(double[] row, int[] order, int from, int to)
    {
        double sum = 0;
        int known = 0;

        for (int i = from; i < to; i++)
        {
            var v = row[order[i]];
            if (double.IsNaN(v)) continue;
            sum += v;
            known++;
        }

        // Known days are averaged and scaled to the full span length. Example: [2, NaN, 4] gives 6
        // / 2 × 3 = 9.
        return known == 0 ? 0d : sum / known * (to - from);
    }

    public static double MeanKnown(IEnumerable<double> values)
    {
        double sum = 0;
        int n = 0;
        foreach (var v in values) { if (double.IsNaN(v)) continue; sum += v; n++; }
        // Unlike KnownSum, no known values give NaN here rather than 0.
        return n == 0 ? double.NaN : sum / n;
    }

    private static void Shuffle(int[] a, int from, int to, Random rng)
    {
        // This is a Fisher–Yates shuffle limited to [from, to). A range of one element or fewer is
        // left as it is.
        for (int i = to - 1; i > from; i--)
        {
            var j = rng.Next(from, i + 1);
            (a[i], a[j]) = (a[j], a[i]);
        }
    }

    private static double? Percentile95(double[] values)
    {
        var sorted = values.Where(double.IsFinite).OrderBy(x => x).ToArray();
        // This takes the nearest rank at index ceil(0.95n) − 1. Example: n = 100 gives index 94,
        // and n = 10 gives index 9, the largest value. Shuffles with no finite edge are filtered
        // out first.
        return sorted.Length == 0 ? null : Math.Round(sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(0.95 * sorted.Length) - 1)], 4);
    }

    private static int Lower(DateOnly[] dates, DateOnly d)
    {
        var i = Array.BinarySearch(dates, d);
        // Gives the index of the first date on or after d. Example: with [Mar 1, Mar 2, Mar 4],
        // Lower(Mar 3) = 2 and Lower(Mar 2) = 1.
        return i < 0 ? ~i : i;
    }

    private static int Upper(DateOnly[] dates, DateOnly d)
    {
        var i = Array.BinarySearch(dates, d);
        // Gives the count of dates on or before d. With the same dates, Upper(Mar 2) = 2 and
        // Upper(Mar 3) = 2.
        return i < 0 ? ~i : i + 1;
    }
}
