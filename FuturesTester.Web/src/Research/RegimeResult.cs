namespace FuturesTester.Web.Research;

/// <summary>
/// Outcome of a regime study: a back window from <see cref="From"/> to
/// <see cref="BackTo"/> and a forward window from <see cref="ForwardFrom"/> to
/// <see cref="ForwardTo"/>, the run settings, the bar each side had to clear,
/// and the rows for the windows, the chained <see cref="Choices"/>, the
/// forward <see cref="Quarters"/> and the parameter <see cref="Variants"/>,
/// with a summary <see cref="Note"/>.
/// </summary>
public sealed record RegimeResult(
    DateOnly From,
    DateOnly BackTo,
    DateOnly ForwardFrom,
    DateOnly ForwardTo,
    int Days,
    int Hold,
    int Top,
    int Shuffles,
    double? BackBar,
    double? ForwardBar,
    IReadOnlyList<RegimeWindow> Windows,
    IReadOnlyList<RegimeChoice> Choices,
    IReadOnlyList<RegimeQuarter> Quarters,
    IReadOnlyList<RegimeVariantRow> Variants,
    string Note);
