/*
 * Immutable record tying a date to a lock bar time, equity and path-uncertainty flag.
 */
namespace FuturesTester.Engine.Replay;

public sealed record DailyLock(DateOnly Date, long AtBarMs, decimal EquityAtLock, bool PathUncertain);
