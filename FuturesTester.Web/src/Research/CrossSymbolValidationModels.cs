// Value objects for the 80% Value Rule cross-symbol validation results
// and the VP width variants.


namespace FuturesTester.Web.Research;

// ─────────────────────────────────────────────────────────────────────────────
// 80 validation
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>Per-root primary statistics + robust aggregates over the root's
/// trade R-values, including the trade list (EXACT = <see cref="Exact"/> =
/// MeanR over all trades; RANDOM = <see cref="RandomMeanR"/>).</summary>
public sealed record Vp80Root(
    string Root,
    int Trades,
    double? MeanR,
    double? RandomMeanR,
    double? P,
    double? MedianRr,
    int Rr05Trades,
    double? Rr05MeanR,
    IReadOnlyList<Vp80Trade> List)
{
    /// <summary>EXACT cell — Average(R) over all trades in the root's list,
    /// else MeanR when the list is empty.</summary>
    public double? Exact => List.Count > 0 ? List.Average(t => t.R) : MeanR;
}

/// <summary>One (Root, Year) cell of the root×year pivot: MeanR = Average(R)
/// of the (root,year) bucket; ExactMeanR is an optional own per-bucket
/// Average(R).</summary>
public sealed record Vp80Cell(
    string Root,
    string Year,
    int Trades,
    double? MeanR,
    double? ExactMeanR = null)
{
    /// <summary>The EXACT cell value: ExactMeanR when present, else
    /// MeanR.</summary>
    public double? Exact => ExactMeanR ?? MeanR;
}

/// <summary>One validation scenario result: its key, title, reference flag,
/// verdict, per-root statistics and root×year cells.</summary>
public sealed record Vp80Result(
    string Key,
    string Title,
    bool Reference,
    string Verdict,
    IReadOnlyList<Vp80Root> Roots,
    IReadOnlyList<Vp80Cell> Cells);

// ─────────────────────────────────────────────────────────────────────────────
// VP width variants
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>One width variant of the migration trades. The stats pair the
/// allowed vs forbidden subsets; <see cref="GrossDiff"/> is the
/// allowed − forbidden difference, when known.</summary>
public sealed record VpWidthVariant(
    string Key,
    string Scenario,
    string Stop,
    int Allowed,
    int Forbidden,
    double? MeanAllowed,
    double? MeanForbidden,
    double? GrossDiff);
