/*
 * Holds the records a trader-logic search returns and its tuning options.
 */
#nullable disable

namespace FuturesTester.Web.Research;

public sealed record TraderLogicResult(
    string Root,
    int    Trades,
    int    Learning,
    int    Later,
    int    Impulsive,
    string LearnTo,
    System.Collections.Generic.IReadOnlyList<string>          Parts,
    int                                  Variants,
    double?                         ChanceBar,
    System.Collections.Generic.IReadOnlyList<LogicGroupResult> Groups,
    int    Unknown,
    string Note);

public sealed record TraderLogicOptions(
    int MinGroup  = 8,
    int MinCaught = 6,
    int Near      = 15,
    int Show      = 5,
    int Trade     = 3,
    int Folds     = 5,
    int Beam      = 40,
    SetupRulesOptions Filter = null)
{
    /// <summary>
    /// When Filter is null, each read builds new SetupRulesOptions from fixed positional values.
    /// </summary>
    public SetupRulesOptions F => Filter ?? new SetupRulesOptions(30, 200, 30, 15, 40, 20, 2026, 20, 60, 5, 3);
}
