/*
 * Records of the VP stage-two report: width results per root, grouped under a keyed, titled result
 * with its own verdict, and the report that holds them beside the 80% rule results for its date
 * range.
 */
namespace FuturesTester.Web.Research;

/// <summary>Этап 2 VP: корень × правило 80% и корень × ширина зоны.</summary>
public sealed record VpWidthRoot(
    string Root, int Days, int Common, int Good,
    double? BetterShare, double? MedianDiff,
    IReadOnlyDictionary<string, double?> ScenarioMedians, int ScenariosUp,
    double? AreaStopsMedian, double? OtherStopsMedian,
    IReadOnlyDictionary<string, double?> YearMedians, double? GrossMedian,
    string Verdict, IReadOnlyList<VpWidthVariant> Variants);

public sealed record VpWidthResult(string Key, string Title, string Verdict, IReadOnlyList<VpWidthRoot> Roots);

public sealed record VpStage2Report(DateOnly From, DateOnly To, DateOnly ConfirmOn,
    IReadOnlyList<Vp80Result> Rule80, IReadOnlyList<VpWidthResult> Width);
