namespace FuturesTester.Web.Research;

/// <summary>One condition of a rule: a sample feature tested against a cut(numeric) - or one specific level (a
/// label reading), where <see cref="Value" /> is set and <see cref="Op" /> is ignored.</summary>
public sealed record RuleCondition(string Feature, string Op, double Threshold, string Value)
{
    /// <summary>
    /// Any Op other than "&lt;=" is treated as "&gt;", and a numeric condition never tests
    /// equality.
    /// </summary>
    public bool Holds(TrapFeatures f) => Value is null
        ? Op == "<=" ? f.Number(Feature) <= Threshold : f.Number(Feature) > Threshold
        : f.Category(Feature) == Value;

    public string Text => Value is null
        ? $"{Feature} {Op} {Threshold.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}"
        : Feature + " = " + Value;
}

/// <summary>R performance of the sample the rule selects:</summary>
public sealed record RuleStats(int Trades, double MeanR, double TStat, double WinShare, double TotalR)
{
    public static RuleStats Of(IReadOnlyCollection<double> r)
    {
        int m = r.Count;
        // An empty sample gives NaN for mean, t-statistic and win share, but 0 for trades and
        // total R, so totals still add up across rules.
        if (m == 0) return new RuleStats(0, Double.NaN, Double.NaN, Double.NaN, 0);
        double mean = r.Average();
        // Sample variance divides by m - 1; a single trade has no spread and is given variance 0,
        // which then yields a NaN t-statistic.
        double variance = m > 1 ? r.Sum(x => (x - mean) * (x - mean)) / (m - 1) : 0;
        double se = Math.Sqrt(variance / m);
        // When the variance is near zero, t = mean / se would blow up, so NaN is used instead.
        // Example: R values 1, 3 give mean 2, variance 2, se 1, t 2.
        return new RuleStats(m, mean, variance > 1e-12 ? mean / se : Double.NaN, (double)r.Count(x => x > 0) / m, r.Sum());
    }
}

/// <summary>One rule the finder accepted - conditions plus the selection stats on the search period, on
/// the check period, on its own group's target, on the other target, and in how many of the years it was positive.</summary>
public sealed record FoundRule(int Tf, string Side, string Target, IReadOnlyList<RuleCondition> Conditions,
    RuleStats Search, RuleStats Check, RuleStats Group, RuleStats Other, double PositiveYears, bool BeatsChance,
    bool HoldsOnCheck)
{ public string Text => string.Join(" & ", Conditions.Select(c => c.Text)); }

/// <summary>R stats of a whole group (timeframe, side, target) on the search period and on the check period.</summary>
public sealed record GroupBaseline(int Tf, string Side, string Target, RuleStats Search, RuleStats Check);
