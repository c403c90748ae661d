namespace FuturesTester.Web.Research;


/// <summary>One row of the scenario matrix: a (price-logic × stop) combination evaluated on the signal set.</summary>
public sealed record VpScenarioRow(string Key, string Scenario, string Stop, string Reduce, int Trades, double? WinShare, double? MeanR, double SumR, double NetDollars, double? RandomMeanR, IReadOnlyList<VpScenarioMonth> Months, double? BaseSumR = null);
/// <summary>
/// Result of one scenario-matrix run over the Root instrument from From to To; Sessions and Protect
/// default to null and "None" when a run leaves them unset.
/// </summary>
public sealed record VpScenarioResult(string Root, DateOnly From, DateOnly To, double TickSize, double MinRR, double MaxRR, int Days, IReadOnlyList<VpScenarioRow> Rows, IReadOnlyList<string>? Sessions = null, string Protect = "None");
