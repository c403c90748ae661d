/*
 * Holds one order group's outcome as an immutable record, which OrderLogicResult lists in its
 * Groups. It carries fill, cancel and expiry counts, optional measures that stay null when absent,
 * a From–To range, imitation rules with their check, and traded rules beside baselines.
 */
namespace FuturesTester.Web.Research;

/// <summary>
/// The last four parameters default to null, so callers may leave them out.
/// </summary>
public sealed record OrderGroupResult(
    string Key,
    string Name,
    string Side,
    string Kind,
    int Orders,
    int Filled,
    int Cancelled,
    int Expired,
    int? Lifetime,
    double? AtRef,
    double? Placebo,
    IReadOnlyDictionary<string, int> Refs,
    double? Shift,
    double? MaxOffset,
    double? StopAtr,
    double? TargetR,
    string From,
    string To,
    IReadOnlyList<OrderRule> Imitation,
    IReadOnlyList<string> CheckRefs,
    ImitationCheck Check,
    IReadOnlyList<OrderTradedRule> Rules,
    IReadOnlyList<OrderTradedRule> Baselines,
    string Note,
    double? PlaceboPrice = null,
    double? ToFill = null,
    double? ToEnd = null,
    IReadOnlyDictionary<string, int>? RefPeriods = null);
