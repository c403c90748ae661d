/*
 * Immutable per-date record holding open, close and low values, with no high.
 */
namespace FuturesTester.Engine.Replay;

public sealed record DayPath(DateOnly Date, decimal Open, decimal Close, decimal Low);
