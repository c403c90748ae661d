using FuturesTester.Statistics;

namespace FuturesTester.Web.Lab;

/// <summary>
/// The account the lab's orders are placed on. The default is a deposit of
/// 10,000, 10x leverage and a 0.01% slippage rate.
/// </summary>
public sealed record LabCoinAccount(decimal Deposit, int Leverage, decimal SlippageRate)
{
    /// <summary>
    /// Slippage rate 0.0001 is 0.01%, so a 10,000 fill slips by 1.
    /// </summary>
    public static LabCoinAccount Default { get; } = new(CoinMarket.DefaultDeposit, 10, CoinMarket.DefaultSlippageRate);
}
