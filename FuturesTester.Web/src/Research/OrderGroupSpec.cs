namespace FuturesTester.Web.Research;

/// <summary>One group of order strategies: its side, kind of order, session window,
/// exit and lifetime.</summary>
public sealed record OrderGroupSpec(string Key, string Name,
    int Side, string Kind, TimeOnly From, TimeOnly To, SetupExit Exit, int Lifetime);
