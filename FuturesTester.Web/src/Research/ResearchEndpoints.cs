/*
 * Declares two record types for results: a compact outcome value and a fuller per-trade row.
 */
namespace FuturesTester.Web.Research;

/// <summary>
/// Tick and time fields left out of construction default to zero.
/// </summary>
public record struct VpOutcome(double R, bool Filled, bool Unknown, string Exit,
    int StopTicks = 0, int TargetTicks = 0, long EntryMs = 0, int EntryTicks = 0, long ExitMs = 0, int ExitTicks = 0);
/// <summary>
/// TargetTicks is nullable, so a trade can be recorded without a target.
/// </summary>
public sealed record VpTrade(DateOnly Date, string Part, string Session, string Side, long EntryMs, int EntryTicks, int StopTicks, int? TargetTicks, int Val, int Vah, long ExitMs, int ExitTicks, string ExitReason, double R, double NetDollars, long AdjustmentTicks);
