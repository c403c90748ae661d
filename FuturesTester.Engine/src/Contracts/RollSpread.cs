/*
 * One roll between contracts; a null DifferenceTicks makes ContinuousSeries start a new segment.
 */
using FuturesTester.Data.Instruments;

namespace FuturesTester.Engine.Contracts;

public sealed record RollSpread(
    ContractSymbol From,
    ContractSymbol To,
    DateOnly FirstNewDate,
    int? DifferenceTicks,
    int SampleCount,
    long? LastSampleMs,
    bool IsApproximate);
