namespace FuturesTester.Web.Research;

/// <summary>
/// One scheme of the state split: its key and the features it splits on.
/// </summary>
public sealed record RegimeScheme(string Key, int[] Features);

/// <summary>
/// One state's row: the in-sample days, the chosen keys, the forward days, and the chosen result against all.
/// </summary>
public sealed record RegimeStateRow(
    string State,
    int FitDays,
    IReadOnlyList<string> Keys,
    int ForwardDays,
    double Chosen,
    double All);
