namespace FuturesTester.Web.Research;

/// <summary>One order strategy: a reference and the rule it follows.</summary>
public sealed record OrderRule(string Ref, ImitationRule Rule);

/// <summary>A tested order rule with its stop scale, its placed and filled counts,
/// and separate figures for the backtest and forward halves.</summary>
public sealed record OrderTradedRule(OrderRule Rule, double StopScale, int Placed,
    int Filled, PartStats Backtest, PartStats Forward, bool BeatsChance, bool Steady,
    int QuartersUp, int Quarters, bool HoldsForward, double? ChanceTrades = null)
{
    /// <summary>The rule is worth acting on: beats the chance baseline
    /// AND is steady AND still holds on the forward half.</summary>
    public bool Passed => BeatsChance && Steady && HoldsForward;
}
