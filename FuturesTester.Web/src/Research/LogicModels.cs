/*
 * Immutable records that carry one logic group's summarized research results, with its exit-style
 * figures nested as a separate record.
 */
namespace FuturesTester.Web.Research;

/// <summary>
/// DailyLoss defaults to null, so callers may omit it, while every other nullable figure must be
/// passed explicitly.
/// </summary>
public sealed record LogicExitStyle(
    int Closed,
    double? Target,
    double? Stop,
    double? Manual,
    double? Cutoff,
    double? BreakEven,
    double? MedianMinutes,
    double? DailyLoss = null);

public sealed record LogicGroupResult(
    string Key,
    string Name,
    string Side,
    string Kind,
    int Learning,
    int Wins,
    double? MeanR,
    double? StopAtr,
    double? TargetR,
    string From,
    string To,
    LogicExitStyle ExitStyle,
    IReadOnlyList<ImitationRule> Imitation,
    ImitationCheck Check,
    IReadOnlyList<LogicRule> Rules,
    IReadOnlyList<SetupBaseline> Baselines,
    string Note);
