namespace FuturesTester.Levels;

/// <summary>
/// Whether a level comes from a period's high or its low.
/// </summary>
public enum LevelKind
{
    High,
    Low,
}

/// <summary>Whether a level has been broken.</summary>
public enum LevelBreakStatus
{
    Unbroken,
    BrokenOnce,
}

/// <summary>
/// The period a level is taken from.
/// </summary>
public enum LevelPeriod
{
    Daily,
    Weekly,
    Monthly,
}
