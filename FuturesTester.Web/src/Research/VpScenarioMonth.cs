namespace FuturesTester.Web.Research;

/// <summary>One month of one scenario run: how many trades it closed and their summed result in R.</summary>
public sealed record VpScenarioMonth(string Month, int Trades, double SumR);
