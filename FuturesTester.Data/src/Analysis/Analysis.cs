using FuturesTester.Data.Instruments;

namespace FuturesTester.Data.Analysis;

/// <summary>A day's stats attached to its contract, for roll analysis.</summary>
public sealed record FrontDay(DateOnly Date, ContractSymbol Contract, DayStat Stat, long RunnerUpVolume);

/// <summary>One roll event between expiries of the same root.</summary>
public sealed record Roll(
    DateOnly FirstDate,
    ContractSymbol From,
    ContractSymbol To,
    int DaysBeforeExpiry,
    double? SpreadPoints,
    long? SpreadAtMs,
    bool Backwards);

/// <summary>Cross-checked agreement between two sources of truth for a contract.</summary>
public sealed record SourceOverlap(
    ContractSymbol Contract,
    string SourceA,
    string SourceB,
    int CommonMinutes,
    int IdenticalMinutes,
    double MaxCloseDiffPoints);
