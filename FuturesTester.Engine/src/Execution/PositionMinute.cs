/*
 * Immutable per-bar snapshot: the open, high and low in ticks, the remaining count, realized
 * dollars and the stop.
 */
namespace FuturesTester.Engine.Execution;

public readonly record struct PositionMinute(
    long BarOpenMs,
    int Open,
    int High,
    int Low,
    int Remaining,
    decimal RealizedSinceEntry,
    int StopTicks,
    bool ExistedAtOpen,
    bool Stopped = false);
