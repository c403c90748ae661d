namespace FuturesTester.Web.Research;

/// <summary>
/// One calendar year of a rolling window: its choice count and edge.
/// </summary>
public sealed record RegimeYear( int Year, int Choices, double? Edge );

/// <summary>
/// A rolling window's back and forward edges, its verdict, and its
/// per-year breakdown.
/// </summary>
public sealed record RegimeWindow(
    int Days,
    RegimeEdge Back,
    RegimeEdge Forward,
    bool Passed,
    IReadOnlyList<RegimeYear> Years
);

/// <summary>
/// Aggregated totals of a set of choices.
/// </summary>
/// <param name="Trades">Number of decided choices.</param>
/// <param name="SumR">Summed R over those choices.</param>
/// <param name="Unknown">Number of undecided choices.</param>
public sealed record RegimeTotals( int Trades, double SumR, int Unknown );

/// <summary>
/// One variant with its back and forward totals.
/// </summary>
/// <param name="Variant">The variant these totals belong to.</param>
/// <param name="Back">Totals of the back segment.</param>
/// <param name="Forward">Totals of the forward segment.</param>
public sealed record RegimeVariantRow( RegimeVariant Variant, RegimeTotals Back,
    RegimeTotals Forward );
