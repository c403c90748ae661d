/*
 * Immutable pairing of a target price in ticks with a quantity.
 */
namespace FuturesTester.Engine.Execution;

public sealed record ProfitTarget(int PriceTicks, int Quantity);
