using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics;

/// <summary>
/// Every attempt in a run, regardless of layer — the account's row in the grid.
/// </summary>
/// <remarks>
/// An attempt runs from the previous one's cut to this one's. Its balances and drawdown are measured
/// from the attempt's own opening balance.
/// </remarks>
public sealed record AccountAttempt(
    int Number,
    DateOnly From,
    DateOnly To,
    AttemptEnd End,
    decimal StartBalance,
    decimal EndBalance,
    decimal Net,
    decimal LowestBalance,
    decimal PeakBalance,
    decimal MaxDrawdown,
    int Trades,
    int DailyLimitDays,
    decimal? WorstTrade);

public static class AccountAttempts
{
    /// <param name="profile">Supplies the starting balance of an attempt without days. Defaults to the 50k Flex profile.</param>
    public static IReadOnlyList<AccountAttempt> Of(SegmentedRunResult run, AccountProfile? profile = null)
    {
        // With no profile given, the 50k Flex initial balance is used.
        decimal initial = (profile ?? AccountProfile.LucidFlex50k).InitialBalance;
        var result = new List<AccountAttempt>();

        foreach (var segment in run.Segments)
        {
            var days = segment.Run.Days;
            // An attempt without days falls back to the profile's initial balance and closes where
            // it opened.
            decimal open = days.Count > 0 ? days[0].Open : initial;
            decimal close = days.Count > 0 ? days[^1].Close : open;

            // Peak, low and drawdown start at the attempt's own opening balance, so an attempt
            // without days reports zero drawdown and equal balances.
            decimal peak = open, low = open, drawdown = 0;
            foreach (var day in days)
            {
                // The open updates the peak before the low is read, and the close only after, so a
                // day's drawdown is measured against highs reached before that day's low.
                peak = Math.Max(peak, day.Open);
                drawdown = Math.Max(drawdown, peak - day.Low);
                low = Math.Min(low, day.Low);
                peak = Math.Max(peak, day.Close);
            }

            // Incomplete and research trades count toward neither net, trade count nor worst
            // trade.
            var trades = segment.Trades.Where(t => t.IsComplete && !t.IsResearch).ToArray();

            result.Add(new AccountAttempt(
                Number: segment.Index + 1,
                From: segment.FirstDate,
                To: days.Count > 0 ? days[^1].Date : segment.FirstDate,
                End: segment.End,
                StartBalance: open,
                EndBalance: close,
                Net: trades.Sum(t => t.NetDollars),
                LowestBalance: low,
                PeakBalance: peak,
                MaxDrawdown: drawdown,
                Trades: trades.Length,
                DailyLimitDays: segment.Run.DailyLocks.Count,
                WorstTrade: trades.Length == 0 ? null : trades.Min(t => t.NetDollars)));
        }
        return result;
    }
}
