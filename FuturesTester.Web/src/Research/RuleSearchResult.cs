namespace FuturesTester.Web.Research;

/// <summary>
/// The complete output of a rule search: number of variants, chance threshold and per-variant maxima,
/// data split, the rules found and the group baselines.
/// </summary>
public sealed record RuleSearchResult(
    int Variants,
    double Threshold,
    IReadOnlyList<double> ChanceMax,
    FuturesTester.Statistics.SplitPeriods Split,
    IReadOnlyList<FoundRule> Rules,
    IReadOnlyList<GroupBaseline> Baselines
);
