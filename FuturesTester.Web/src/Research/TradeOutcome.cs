using FuturesTester.Data.Storage;

namespace FuturesTester.Web.Research;

/// <summary>
/// The result of one simulated trap trade with a fixed stop. <c>direction</c> +1 buys the low,
/// -1 sells the high.
/// </summary>
public sealed record TradeOutcome(bool Valid,  // had a minute bar to enter at before the cutoff and a positive risk
                   long EntryMs,
                   int EntryTicks,
                   int RiskTicks,
                   double? REdge,     // net R exiting at the edge target, when it lies on the profitable side of the entry
                   double? R1, double? R2, double? R3,  // net R targeting 1/2/3 x the risk distance
                   double MfeR,    // best intra-trade excursion in R, uncapped
                   int MinutesToEdgeExit)     // bars from entry to the edge-target trade's exit
{
    public static readonly TradeOutcome None = new(false, 0, 0, 0, null, null, null, null, 0, 0);
}

/// <summary>Simulates a trade with a fixed stop on 1-minute bars. The favourable excursion is
/// tracked until the stop is touched or the cutoff is reached; the reward-to-risk exits are
/// resolved separately, each by its own walk from the entry bar.</summary>
public static class TrapTrade
{
    public static TradeOutcome Simulate(
        IReadOnlyList<Bar> minutes, int fromIndex, long cutoffMs,
        int direction, int stopTicks, int? edgeTicks,
        decimal tickValue, decimal commissionPerSide, int slippageTicks)
    {
        // Entering requires a bar at or after fromIndex that opens before the cutoff.
        if (fromIndex >= minutes.Count || minutes[fromIndex].OpenTimeMs >= cutoffMs) return TradeOutcome.None;
        var entry = minutes[fromIndex].Open + direction * slippageTicks;
        var risk = (entry - stopTicks) * direction;   // stopTicks below the entry for a long, above for a short
        if (risk <= 0) return TradeOutcome.None;

        double tv = (double)tickValue;
        double fees = 2 * (double)commissionPerSide;
        // The denominator is the full dollar loss at the stop, so a clean stop-out nets exactly
        // -1R.
        double riskDollars = (risk + slippageTicks) * tv + fees;        // risk plus the stop's slippage and fees
        // Worked example for a long: open 1000 and slippage 1 give entry 1001. A stop of 990 gives
        // risk 11. With tickValue 12.5 and commission 2, fees are 4 and riskDollars is 154, so a
        // 1R target at 1012 nets (137.5 - 4) / 154 ≈ 0.87R, which is below 1.
        double Net(int exitTicks) => ((exitTicks - entry) * direction * tv - fees) / riskDollars;

        var mfe = 0;                                        // favourable ticks
        int i = fromIndex;
        while (i < minutes.Count)
        {
            var bar = minutes[i];
            if (bar.OpenTimeMs >= cutoffMs) break;           // cutoff exit at this bar's open
            var stopped = direction < 0 ? bar.High >= stopTicks : bar.Low <= stopTicks;
            // The crossing bar's range is left out of the excursion, because the stop is assumed
            // to fire before any favourable move on that bar.
            if (stopped) break;                             // stops fire first on the crossing bar
            mfe = Math.Max(mfe, direction < 0 ? entry - bar.Low : bar.High - entry);
            i++;
        }

        bool edgeReachable = edgeTicks.HasValue && (edgeTicks.Value - entry) * direction > 0;
        var (r1, e1) = Target(1);
        var (r2, e2) = Target(2);
        var (r3, e3) = Target(3);
        // An edge target that lies on the losing side of the entry, or at it, is left null rather
        // than simulated.
        var (rEdge, eEdge) = edgeReachable ? Edge() : default((double?, int));

        return new TradeOutcome(true, minutes[fromIndex].OpenTimeMs, entry, risk, rEdge, r1, r2, r3,
            (double)mfe / risk, edgeReachable ? eEdge : 0);

        (double? R, int E) Target(int mult)
        {
            var t = entry + direction * mult * risk;
            var e = ExitOf(minutes, fromIndex, cutoffMs, direction, stopTicks, t, slippageTicks);
            return (Net(e.Ticks), e.Index - fromIndex);
        }
        (double? R, int E) Edge()
        {
            var e = ExitOf(minutes, fromIndex, cutoffMs, direction, stopTicks, edgeTicks!.Value, slippageTicks);
            return (Net(e.Ticks), e.Index - fromIndex);
        }
    }

    /// <summary>The exit that a trade with this stop and target would take, with slippage
    /// applied to cutoff, stop and end-of-data exits.</summary>
    public static TradeExit ExitOf(IReadOnlyList<Bar> minutes, int fromIndex, long cutoffMs,
        int direction, int stopTicks, int? target, int slippageTicks)
    {
        for (int i = fromIndex; i < minutes.Count; i++)
        {
            var bar = minutes[i];
            if (bar.OpenTimeMs >= cutoffMs) return new TradeExit(i, bar.Open - direction * slippageTicks, "cutoff");
            // The stop is tested before the target, so a bar that touches both counts as a loss.
            if (direction < 0 ? bar.High >= stopTicks : bar.Low <= stopTicks)
                return new TradeExit(i, (direction < 0 ? Math.Max(stopTicks, bar.Open) : Math.Min(stopTicks, bar.Open)) - direction * slippageTicks, "stop");
            if (target.HasValue && (direction < 0 ? bar.Low <= target.Value : bar.High >= target.Value))
                return new TradeExit(i, target.Value, "target");
        }
        // End-of-data exit happens at the last bar's close, and the index points at that last bar.
        return new TradeExit(minutes.Count - 1, minutes[^1].Close - direction * slippageTicks, "end");
    }
}

public readonly record struct TradeExit(int Index, int Ticks, string Kind);
