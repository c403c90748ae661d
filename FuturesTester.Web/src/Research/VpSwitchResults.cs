namespace FuturesTester.Web.Research;

/// <summary>One switchable volume-profile arm: its key, title and level source. <c>Medians</c> is whether
/// price medians are used, and <c>Reference</c> marks the arm as the reference.</summary>
public sealed record VpSwitchArm(string Key, string Title, VpLevelSource Source, bool Medians, bool Reference);

/// <summary>One marked variant for an arm. <c>TradesBase</c>, <c>MeanBase</c> and <c>SumBase</c> are the
/// baseline trade's numbers. <c>Trades</c>, <c>Mean</c> and <c>Sum</c> are this arm's numbers. The means
/// are null when absent.</summary>
public sealed record VpSwitchVariant(
    string Key,
    string Type,
    int TradesBase, int Trades,
    double? MeanBase, double? Mean,
    double SumBase, double Sum);

/// <summary>One (root, year) cell. It holds the date range, the count of good comparisons, the better share,
/// the median diff and the per-trade-type medians. It also holds the number of types that improved and the
/// <b>Verdict</b>.</summary>
public sealed record VpSwitchCell(
    string Root,
    string Year,
    DateOnly From,
    DateOnly To,
    int Good,
    double? BetterShare,
    double? MedianDiff,
    IReadOnlyDictionary<string, double?> TypeMedians,
    int TypesUp,
    string Verdict);

/// <summary>Per-arm result. <b>Cells</b> holds the per-(root, year) medians and verdicts. <b>Variants</b>
/// holds the per-type marked variants. Overall <b>Verdict</b>.</summary>
public sealed record VpSwitchResult(
    string Key,
    string Title,
    bool Reference,
    string Verdict,
    IReadOnlyList<VpSwitchCell> Cells,
    IReadOnlyDictionary<string, IReadOnlyList<VpSwitchVariant>> Variants);
