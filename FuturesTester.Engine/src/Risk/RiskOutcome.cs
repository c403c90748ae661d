namespace FuturesTester.Engine.Risk;

/// <summary>
/// State of an account after an equity update.
/// </summary>
public enum RiskOutcome
{
    Active,
    /// <summary>The daily loss floor was reached today.</summary>
    DailyLocked,
    /// <summary>The max-loss floor was reached; permanent.</summary>
    AccountBreached,
}
