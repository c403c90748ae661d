namespace FuturesTester.Web.Research;

/// <summary>
/// One quarter-and-part slice of a chosen set, with the share of each
/// routed family.
/// </summary>
/// <param name="Quarter">Calendar quarter key.</param>
/// <param name="Part">Part label.</param>
/// <param name="Families">Share per routed family.</param>
public sealed record RegimeQuarter(
    string Quarter,
    string Part,
    IReadOnlyDictionary<string, double> Families
);

/// <summary>
/// One chosen entry: its date, part, keys, and its chosen and all values.
/// </summary>
public sealed record RegimeChoice(
    DateOnly Date,
    string Part,
    IReadOnlyList<string> Keys,
    double Chosen,
    double All
);
