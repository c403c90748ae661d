namespace FuturesTester.Web.Research;

/// <summary>
/// One selected trade of a picked parameter, for export: the key names the parameter that produced it.
/// </summary>
public sealed record VpMixTrade(
    string Key, DateOnly Date, string Side, long EntryMs, int EntryTicks, int StopTicks, int? TargetTicks,
    long ExitMs, int ExitTicks, string ExitReason, double R, double NetDollars, long AdjustmentTicks)
{
    /// <summary>Projects a trade result into the export shape, tagged with the key that owns it.</summary>
    public static VpMixTrade Of(string key, VpTrade t) => new(key, t.Date, t.Side, t.EntryMs, t.EntryTicks,
        t.StopTicks, t.TargetTicks, t.ExitMs, t.ExitTicks, t.ExitReason, t.R, t.NetDollars, t.AdjustmentTicks);
}

/// <summary>One month of the mixed picks chart: the monthly total, plus which parameter each day traded.</summary>
public sealed record VpMixMonth(string Month, int Trades, double SumR, double NetDollars,
    IReadOnlyDictionary<string, string> Picks);

/// <summary>Whole-period totals of the mixed picks curve.</summary>
public sealed record VpMixTotals(int Trades, double? WinShare, double? MeanR, double SumR, double NetDollars);

/// <summary>
/// Full result of the mixed daily-picks simulation: the chosen parameters, the totals, the monthly
/// breakdown and the trades.
/// </summary>
public sealed record VpMixResult(
    string Root, DateOnly From, DateOnly To, double TickSize,
    IReadOnlyDictionary<string, string> Chosen, VpMixTotals Totals,
    IReadOnlyList<VpMixMonth> Months, IReadOnlyList<VpMixTrade> Trades, int? Window = null);
