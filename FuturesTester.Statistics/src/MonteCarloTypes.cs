/*
 * Bundles Monte Carlo settings, defaulting to 2000 runs, seed 31, 5-day blocks, a 250-day horizon,
 * and no profile or costs.
 */
using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics;

public sealed record MonteCarloOptions(
    int Simulations = 2000,
    int Seed = 31,
    int BlockDays = 5,
    int HorizonDays = 250,
    AccountProfile? Profile = null,
    LayerCosts? Costs = null);
