/*
 * Immutable records pairing per-setup counts with analysis parameters and a rules result.
 */
namespace FuturesTester.Web.Research;

/// <summary>
/// Learning defaults to zero when callers omit it.
/// </summary>
public sealed record SetupCount(
    string Setup,
    int Usable,
    int Impulsive,
    int Open,
    int Learning = 0);

/// <summary>
/// StopAtr and TargetR may be null.
/// </summary>
public sealed record SetupAnalysis(
    string Root,
    string Setup,
    SetupCount Count,
    double? StopAtr,
    double? TargetR,
    string HoursFrom,
    string HoursTo,
    IReadOnlyList<double> StopScales,
    SetupRulesResult Result);
