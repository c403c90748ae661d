using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics;

/// <summary>One trade under its own layer's grouping, with its own outcome against it.</summary>
public sealed record LayerTrade(TradeRecord Trade, decimal Net, LayerFate Fate, int Attempt)
{
    /// <summary>
    /// Every fate but those listed is treated as not played and excluded from the account's net.
    /// </summary>
    public bool Played => Fate is LayerFate.Taken or LayerFate.CutAtDailyLimit or LayerFate.CutAtMaxLoss or LayerFate.Unknown;
}

/// <summary>What trades cost under one grouping — slippage in ticks through the contract's tick value, plus commission per side.</summary>
/// <param name="MarketSlippageTicks">Slippage in ticks on market exits.</param>
public sealed record LayerCosts(decimal TickValue, int SlippageTicks, decimal CommissionPerSide, int MarketSlippageTicks = 0)
{
    /// <summary>
    /// Stop slippage maps to SlippageTicks; market-exit slippage is carried separately.
    /// </summary>
    public static LayerCosts Of(RunSettings settings) => new(settings.Instrument.TickValue, settings.StopSlippageTicks, settings.CommissionPerSide, settings.MarketSlippageTicks);

    /// <summary>
    /// All-zero costs, with no slippage, tick value or commission.
    /// </summary>
    public static LayerCosts None { get; } = new(0m, 0, 0m);
}

/// <summary>
/// One account, attempt by attempt, with the trades it took and the days it lived.
/// </summary>
public sealed record AccountLayerResult(
    AccountProfile Profile,
    IReadOnlyList<AccountAttempt> Attempts,
    IReadOnlyList<LayerTrade> Trades,
    IReadOnlyList<MonteCarloDay> RawDays,
    int DailyLimitDays)
{
    /// <summary>What it earned — only the trades it actually played.</summary>
    public decimal Net => Trades.Where(t => t.Played).Sum(t => t.Net);

    public int Passed => Attempts.Count(a => a.End == AttemptEnd.Passed);
    public int Breached => Attempts.Count(a => a.End == AttemptEnd.MaxLossBreached);
    /// <summary>
    /// Attempts interrupted by data count as unknown, neither passed nor breached.
    /// </summary>
    public int Unknown => Attempts.Count(a => a.End == AttemptEnd.InterruptedByData);
}
