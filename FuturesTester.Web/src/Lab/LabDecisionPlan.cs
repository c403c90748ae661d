using FuturesTester.Engine.Execution;

namespace FuturesTester.Web.Lab;

/// <summary>
/// An order's plan at one minute: the order as placed (Move = false) or after an amend before the
/// fill (Move = true). Prices in ticks; a market order has no PriceTicks.
/// </summary>
public sealed record LabDecisionPlan(int Index, bool Move, EntryKind Kind, int Quantity, int? PriceTicks, int StopTicks, int? TargetTicks);
