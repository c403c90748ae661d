namespace FuturesTester.Web.Research;

/// <summary>
/// A candidate way of classifying regime, <i>fit</i> over a window and then <i>judged</i> on a
/// later window.
/// </summary>
public sealed record RegimeSchemeResult(
    string Key,
    string[] Features,
    double? Walk,
    int WalkDays,
    double? StaticWalk,
    double? Forward,
    int ForwardDays,
    double? StaticForward,
    double? Share,
    bool Passed,
    IReadOnlyList<double> Thresholds,
    IReadOnlyList<RegimeStateRow> States,
    IReadOnlyList<RegimeYear> Years,
    IReadOnlyList<string> StaticKeys);

/// <summary>
/// The outcome of judging every <see cref="RegimeSchemeResult"/> over the fit and forward windows.
/// </summary>
public sealed record RegimeStatesResult(
    DateOnly From,
    DateOnly BackTo,
    DateOnly ForwardFrom,
    DateOnly ForwardTo,
    int Days,
    int Shuffles,
    double? WalkBar,
    double? ForwardBar,
    IReadOnlyList<RegimeSchemeResult> Schemes,
    string Note);
