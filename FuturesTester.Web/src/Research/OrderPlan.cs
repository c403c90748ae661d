/*
 * One order to replay: its side, kind, price in ticks and lifetime in minutes.
 */
namespace FuturesTester.Web.Research;

public sealed record OrderPlan(int Side, string Kind, int PriceTicks, int LifetimeMinutes);
