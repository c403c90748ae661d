namespace FuturesTester.Web.Research;

/// <summary>
/// Market regimes from three features of the past days: volatility, trend and position against the mean.
/// Training days are split into states by the feature medians, and each state gets its best variants.
/// The choice is checked year by year on training and once on the forward part. Its significance comes
/// from runs with shuffled features.
/// </summary>
public static class RegimeStates
{
    public const int VolShort = 20;
    public const int VolLong = 120;
    public const int TrendDays = 20;
    public const int MeanDays = 50;

    /// <summary>A state with fewer training days than this keeps the static choice of variants.</summary>
    public const int MinStateDays = 20;
    public const int Top = 3;
    public const double Month = 21.0;

    /// <summary>Feature names. Words holds the human words for below and above the threshold.</summary>
    public static readonly string[] FeatureNames = ["volatility", "trend", "position"];
    private static readonly Dictionary<string, (string Below, string Above)> Words = new()
    {
        ["volatility"] = ("спокойный", "нервный"),
        ["trend"] = ("боковик", "тренд"),
        ["position"] = ("ниже средней", "выше средней")
    };

    /// <summary>All divisions by one feature or by two features.</summary>
    public static IReadOnlyList<RegimeScheme> Schemes() =>
    [
        new RegimeScheme("volatility", [0]),
        new RegimeScheme("trend", [1]),
        new RegimeScheme("position", [2]),
        new RegimeScheme("volatility+trend", [0, 1]),
        new RegimeScheme("volatility+position", [0, 2]),
        new RegimeScheme("trend+position", [1, 2])
    ];

    /// <summary>
    /// Features of each day, counted only from the days before it.
    /// Volatility is the short mean range against the long one. Trend is the close change over the trend days
    /// against the sum of ranges. Position is yesterday's close against the 50-day mean, in short mean ranges.
    /// The first days without enough history get NaN.
    /// </summary>
    public static Dictionary<DateOnly, double[]> Features(IReadOnlyList<DailyBar> days)
    {
        static double Range(DailyBar d) => d.High - d.Low;
        var result = new Dictionary<DateOnly, double[]>();
        // With the default constants need is 120, so the first 120 days always get NaN features.
        var need = Math.Max(VolLong, Math.Max(TrendDays + 1, MeanDays));
        for (var t = 0; t < days.Count; t++)
        {
            // Early days still get an entry, so every date in the input has a key in the result.
            if (t < need) { result[days[t].Date] = [double.NaN, double.NaN, double.NaN]; continue; }
            double rShort = 0, rLong = 0, sum = 0;
            // The loop covers TrendDays days, so the short mean range shares its window with the
            // trend.
            for (var k = t - TrendDays; k < t; k++) rShort += Range(days[k]);
            for (var k = t - VolLong; k < t; k++) rLong += Range(days[k]);
            for (var k = t - MeanDays; k < t; k++) sum += days[k].Close;
            var atr = rShort / TrendDays;
            var meanRange = rLong / VolLong;
            var volatility = meanRange > 0 ? atr / meanRange : double.NaN;
            // Close change over TrendDays days, divided by the sum of ranges over the same days.
            // It stays at or below 1 when each close lies within its bar's range. Example: a
            // change of 10 over ranges summing to 40 gives 0.25.
            var path = rShort > 0 ? Math.Abs(days[t - 1].Close - days[t - 1 - TrendDays].Close) / rShort : double.NaN;
            // Distance from the mean in short mean ranges. Example: a close of 105 against a mean
            // of 100 with atr 2 gives 2.5.
            var position = atr > 0 ? (days[t - 1].Close - sum / MeanDays) / atr : double.NaN;
            result[days[t].Date] = [volatility, path, position];
        }
        return result;
    }

    /// <summary>
    /// Training days run up to BackTo and forward days follow it. Each scheme is checked on the real features
    /// and on shuffled ones.
    /// </summary>
    public static RegimeStatesResult Measure(
        IReadOnlyList<RegimeVariant> variants, RegimeDays days, double[][] features, HistoryParts parts, int shuffles = 1000, int seed = 107)
    {
        var dates = days.Dates;
        var r = days.R;

        // Days without the full set of features are left out.
        var usable = Enumerable.Range(0, dates.Length).Where(d => dates[d] <= parts.ForwardTo && features[d].All(double.IsFinite)).ToArray();
        var back = usable.Where(d => dates[d] <= parts.BackTo).ToArray();
        var fwd = usable.Where(d => dates[d] > parts.BackTo).ToArray();
        if (back.Length == 0)
            return new RegimeStatesResult(parts.BackFrom, parts.BackTo, parts.ForwardFrom, parts.ForwardTo, 0, 0, null, null, Array.Empty<RegimeSchemeResult>(),
                                          "Нет дней обучения с полной историей признаков.");

        // The first training year has no earlier data to fit on, so it only serves as history for
        // later years.
        var firstYear = dates[back[0]].Year;
        var years = back.Select(d => dates[d].Year).Distinct().Where(y => y > firstYear).ToArray();
        var schemes = Schemes();
        var actual = schemes.Select(s => Run(s, r, dates, features, back, fwd, years, detail: true, variants)).ToArray();

        var walks = new double[shuffles][];
        var fwds = new double[shuffles][];
        var beat = new int[schemes.Count];
        Parallel.For(0, shuffles, () => new int[schemes.Count], (k, _, local) =>
        {
            // The seed is set per shuffle index, so the results do not depend on how Parallel.For
            // schedules the work.
            var rng = new Random(seed * 100003 + k);
            // Clone copies only the outer array, and Shuffle swaps row references, so the caller's
            // features array stays in its order.
            var permuted = (double[][])features.Clone();
            // Training and forward days are shuffled apart, so no feature row crosses the BackTo
            // boundary.
            Shuffle(permuted, back, rng);
            Shuffle(permuted, fwd, rng);
            walks[k] = new double[schemes.Count];
            fwds[k] = new double[schemes.Count];
            for (var s = 0; s < schemes.Count; s++)
            {
                var wrong = Run(schemes[s], r, dates, permuted, back, fwd, years, detail: false, variants);
                walks[k][s] = wrong.Walk ?? double.NaN;
                fwds[k][s] = wrong.Forward ?? double.NaN;
                // A shuffle counts against the scheme when it ties or beats the real walk. Share
                // is the fraction of such shuffles.
                if (wrong.Walk != null && actual[s].Walk != null && wrong.Walk >= actual[s].Walk) local[s]++;
            }
            return local;
        }, local =>
        {
            // Each thread sums into its own array, and only the merge into beat is locked.
            lock (beat)
                for (var s = 0; s < beat.Length; s++) beat[s] += local[s];
        });

        // A scheme passes when its walk beats the shuffle bar and it earns forward, more than its static choice.
        var walkBar = Bar(walks);
        var result = actual.Select((x, s) => x with
        {
            Share = x.Walk is null || shuffles == 0 ? null : Math.Round((double)beat[s] / shuffles, 4),
            Passed = x.Walk is { } wa && walkBar is { } wb && wa > wb && x.Forward is { } fa && fa > 0
                     && fa > x.StaticForward.GetValueOrDefault(double.NegativeInfinity)
        }).ToList();

        return new RegimeStatesResult(dates[usable[0]], parts.BackTo, parts.ForwardFrom, parts.ForwardTo,
                                      usable.Length, shuffles, walkBar, Bar(fwds), result,
                                      years.Length == 0 ? "Нет года для проверки вперёд на обучении." : null);
    }

    /// <summary>One scheme: year by year on the training days, then one model on all of them checked forward.</summary>
    internal static RegimeSchemeResult Run(
        RegimeScheme scheme, double[][] r, DateOnly[] dates, double[][] features, int[] back, int[] fwd, int[] years, bool detail,
        IReadOnlyList<RegimeVariant> variants)
    {
        // Result per day, scaled to a 21-day month. Example: a sum of 4.2 over 84 days gives 1.05.
        double? PerMonth(double sum, int n) => n == 0 ? null : Math.Round(sum / n * Month, 4);

        // Each training year after the first is checked by a model fitted on the years before it.
        double sumAll = 0, sumStatic = 0; var nAll = 0;
        var rows = new List<RegimeYear>();
        foreach (var year in years)
        {
            var priorIdx = back.Where(d => dates[d].Year < year).ToArray();
            var testIdx = back.Where(d => dates[d].Year == year).ToArray();
            // Only years before the test year are fitted on, so a year is never tested on itself.
            var model = Fit(scheme, r, features, priorIdx);
            var (adap, stat) = Check(model, r, features, testIdx);
            sumAll += adap; sumStatic += stat; nAll += testIdx.Length;
            // A year's row is only its adaptive result. The static result enters only the totals.
            if (detail) rows.Add(new RegimeYear(year, testIdx.Length, testIdx.Length == 0 ? null : Math.Round(adap / testIdx.Length * Month, 4)));
        }

        // The forward check uses one model fitted on all training days.
        var whole = Fit(scheme, r, features, back);
        var (fwdAdapt, fwdStatic) = Check(whole, r, features, fwd);

        var states = new List<RegimeStateRow>();
        if (detail)
            foreach (var (state, keys) in whole.Chosen.OrderBy(x => x.Key))
            {
                // Forward days are assigned to states with thresholds taken from training, never
                // from forward data.
                var future = fwd.Where(d => StateOf(whole, features[d]) == state).ToArray();
                var active = future.Sum(d => DayMean(r, keys, d));
                var everyone = future.Sum(d => DayMean(r, null, d));
                states.Add(new RegimeStateRow(StateName(scheme, state), back.Count(d => StateOf(whole, features[d]) == state),
                    keys.Select(v => variants[v].Key).ToList(), future.Length, Math.Round(active, 3), Math.Round(everyone, 3)));
            }

        return new RegimeSchemeResult(scheme.Key,
            [.. scheme.Features.Select(f => FeatureNames[f])],
            PerMonth(sumAll, nAll), nAll, PerMonth(sumStatic, nAll),
            PerMonth(fwdAdapt, fwd.Length), fwd.Length, PerMonth(fwdStatic, fwd.Length),
            null, false,
            [.. whole.Thresholds.Select(t => Math.Round(t, 4))], states, rows,
            [.. whole.Static.Select(v => variants[v].Key)]);
    }

    /// <summary>
    /// Each feature of the scheme is compared with its median on the fit days, which gives 2^k states.
    /// A state with fewer than MinStateDays fit days, or none at all, keeps the static choice.
    /// </summary>
    internal static Model Fit(RegimeScheme scheme, double[][] r, double[][] features, int[] fit)
    {
        // If fit is empty, thresholds are NaN. Every comparison with NaN is false, so all days
        // fall into state 0.
        var thresholds = scheme.Features.Select(f => Median(fit.Select(d => features[d][f]).ToArray())).ToArray();
        var model = new Model(scheme, thresholds, new Dictionary<int, int[]>(), Best(r, fit));
        foreach (var g in fit.GroupBy(d => StateOf(model, features[d])))
            model.Chosen[g.Key] = g.Count() >= MinStateDays ? Best(r, g.ToArray()) : model.Static;
        for (var state = 0; state < 1 << scheme.Features.Length; state++)
            model.Chosen.TryAdd(state, model.Static);
        return model;
    }

    /// <summary>Sums over the test days how much the chosen variants and the static ones beat everyone's mean.</summary>
    internal static (double Adaptive, double Frozen) Check(Model model, double[][] r, double[][] features, int[] test)
    {
        double adaptive = 0, frozen = 0;
        foreach (var d in test)
        {
            var everyone = DayMean(r, null, d);
            // Both sums are taken against everyone's mean on the same day, so they can be compared
            // with each other.
            adaptive += DayMean(r, model.Chosen[StateOf(model, features[d])], d) - everyone;
            frozen += DayMean(r, model.Static, d) - everyone;
        }
        return (adaptive, frozen);
    }

    /// <summary>
    /// Mean result of the given variants on the day. When they have none, everyone's mean is used.
    /// When nobody has a result, the day gives zero.
    /// </summary>
    public static double DayMean(double[][] r, int[]? vs, int d)
    {
        var all = RegimeResearch.MeanKnown(r.Select(row => row[d]));
        // A day with no results adds zero to any sum rather than NaN.
        if (double.IsNaN(all)) return 0;                    // никто в этот день не торговал
        if (vs is null) return all;
        var active = RegimeResearch.MeanKnown(vs.Select(v => r[v][d]));
        return double.IsNaN(active) ? all : active;
    }

    internal static int StateOf(Model model, double[] f)
    {
        int state = 0;
        for (var k = 0; k < model.Scheme.Features.Length; k++)
            if (f[model.Scheme.Features[k]] > model.Thresholds[k]) state |= 1 << k;
        return state;
    }

    /// <summary>State name in words, one word per feature of the scheme.</summary>
    public static string StateName(RegimeScheme scheme, int state) =>
        string.Join(" · ", scheme.Features.Select((f, i) => (state & (1 << i)) != 0 ? Words[FeatureNames[f]].Above : Words[FeatureNames[f]].Below));

    /// <summary>Best variants by their mean result over the days.</summary>
    public static int[] Best(double[][] r, int[] days)
    {
        var score = new double[r.Length];
        for (var v = 0; v < r.Length; v++)
        {
            var mean = RegimeResearch.MeanKnown(days.Select(d => r[v][d]));
            // A variant with no known results on these days ranks last.
            score[v] = double.IsNaN(mean) ? double.NegativeInfinity : mean;
        }
        return RegimeResearch.Best(score, Top);
    }

    private static double Median(double[] x)
    {
        if (x.Length == 0) return double.NaN;
        var a = x.OrderBy(v => v).ToArray();
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2.0;
    }

    /// <summary>Shuffles the features only among the given days.</summary>
    private static void Shuffle(double[][] features, int[] idx, Random rng)
    {
        for (var i = idx.Length - 1; i > 0; i--)
        {
            // Fisher–Yates shuffle: j is drawn from 0 to i, so every order of these rows is
            // equally likely.
            var j = rng.Next(i + 1);
            (features[idx[i]], features[idx[j]]) = (features[idx[j]], features[idx[i]]);
        }
    }

    /// <summary>
    /// The 95th percentile, over the shuffles, of the best scheme result in each shuffle.
    /// </summary>
    public static double? Bar(IReadOnlyList<double[]> perShuffle) =>
        Percentile95(perShuffle.Select(row => row.Where(double.IsFinite).DefaultIfEmpty(double.NegativeInfinity).Max()).ToArray());

    private static double? Percentile95(double[] values)
    {
        var xs = values.Where(double.IsFinite).OrderBy(x => x).ToArray();
        // Nearest rank. Example: with 1000 values the index is ceil(950)−1 = 949.
        return xs.Length == 0 ? null : Math.Round(xs[Math.Min(xs.Length - 1, (int)Math.Ceiling(0.95 * xs.Length) - 1)], 4);
    }

    internal sealed record Model(RegimeScheme Scheme, double[] Thresholds, Dictionary<int, int[]> Chosen, int[] Static);
}
