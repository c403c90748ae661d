namespace FuturesTester.Web.Research;

/// <summary>
/// Search parameters: number of permutations, minimum trade counts, beam width, number of rules kept,
/// random seed, check-set share and the maximum number of conditions per rule.
/// </summary>
public sealed record RuleSearchOptions(
    int Permutations = 200,
    int MinTrades = 40,
    int MinCheckTrades = 15,
    int Beam = 100,
    int Keep = 20,
    int Seed = 58,
    string Check = "1/3",
    int MaxConditions = 3
);
