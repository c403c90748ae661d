using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Web.Research;

/// <summary>One setup variant: its key, family, side, period, trading hours and in-session window.</summary>
public sealed record RegimeVariant(
    string Key, string Family, int Side, string Period, string Hours, TimeOnly From, TimeOnly To);

/// <summary>Day-level rows: the calendar dates, the per-variant returns and whether each variant traded.</summary>
public sealed record RegimeDays(DateOnly[] Dates, double[][] R, bool[][] Traded);

/// <summary>The regime task's configuration with its defaults.</summary>
public sealed record RegimeOptions(
    IReadOnlyList<int> Windows, int Hold = 30, int Top = 3, int Shuffles = 1000, int Seed = 106);

/// <summary>One cell's result: the number of choices, the edge and rank measures, the chosen and
/// all-traded means and their relative share.</summary>
public sealed record RegimeEdge(
    int Choices, double? Edge, double? Rank, double Chosen, double All, double? Share);

public static class OrderModel
{
    /// <summary>The order one instance of the setup places and how it fares: one return per stop width
    /// (NaN where unresolved), whether the order filled, and whether the trace ended unresolved.</summary>
    public static (double[] PerWidth, bool Entered, bool Unresolved) Outcome(
        IReadOnlyList<Bar> day, TradingSession session, int placed, long cutoffMs,
        OrderPlan plan, double atr, SetupExit exit, Instrument instrument, decimal commissionPerSide, int slippageTicks)
    {
        var perWidth = new double[exit.StopScales.Count];
        Array.Fill(perWidth, double.NaN);
        var (fill, outByWidth, stopByWidth, unresolved) = Trace(day, session, placed, cutoffMs, plan, atr, exit, slippageTicks);
        // Unfilled or unresolved outcomes keep every width at NaN. Entered still reports a fill
        // that left the trace unresolved.
        if (fill is null || unresolved)
            return (perWidth, fill is not null, unresolved);
        var f = fill.Value;
        for (var i = 0; i < perWidth.Length; i++)
            perWidth[i] = SetupScan.RAfter(outByWidth[i], f, plan.Side, stopByWidth[i], instrument,
                commissionPerSide, slippageTicks);
        return (perWidth, true, false);
    }

    /// <summary>The day-model trace behind <see cref="Outcome"/>: the fill — or none — and, per stop width,
    /// the exit price (stop, target or cutoff) and the stop distance in ticks.</summary>
    public static (int? Fill, int[] OutByWidth, int[] StopByWidth, bool Unresolved) Trace(
        IReadOnlyList<Bar> day, TradingSession session, int placed, long cutoffMs,
        OrderPlan plan, double atr, SetupExit exit, int slippageTicks)
    {
        var widths = exit.StopScales.Count;
        var stopByWidth = new int[widths];
        // The order works only from the minute after its placement bar, so a cutoff within that
        // minute ends the trace with no fill and no pending state.
        if (atr <= 0 || day[placed].OpenTimeMs + SessionCalendar.MinuteMs >= cutoffMs) return (null, null, stopByWidth, false);
        var side = plan.Side; var price = plan.PriceTicks; var limit = plan.Kind == "limit";
        // Lifetime counts from the end of the placement bar, not from its open.
        var lifetimeEnd = day[placed].OpenTimeMs + SessionCalendar.MinuteMs + plan.LifetimeMinutes * SessionCalendar.MinuteMs;
        // The unscaled stop sets the target distance, so every width shares one target. For
        // example, StopAtr 1.5 and atr 8 give 12 ticks, and TargetR 2 puts the target 24 ticks
        // from the fill.
        var stop0 = Math.Max(1, (int)Math.Round(exit.StopAtr * atr));
        var stopW = new int[widths];
        var stopByEntry = new int[widths];
        var outByWidth = new int?[widths];
        for (var i = 0; i < widths; i++)
            stopW[i] = Math.Max(1, (int)Math.Round(exit.StopAtr * exit.StopScales[i] * atr));
        int? fill = null; int? target = null; var unresolved = widths; var scan = day[placed].OpenTimeMs + SessionCalendar.MinuteMs;
        for (var b = placed + 1; b < day.Count; b++)
        {
            var bar = day[b]; var cap = fill is null ? Math.Min(lifetimeEnd, cutoffMs) : cutoffMs; var gap = 0;
            // Counting more than three in-session minutes without a bar before the next bar marks
            // the trace unresolved. The count restarts at every bar.
            for (var t = scan; t < bar.OpenTimeMs && t < cap; t += SessionCalendar.MinuteMs)
                if (SessionCalendar.Contains(session, t) && ++gap > 3) return (fill, null, stopW, true);
            scan = bar.OpenTimeMs + SessionCalendar.MinuteMs;
            if (fill is null)
            {
                // An order still unfilled at the cutoff or at the end of its lifetime expires.
                if (bar.OpenTimeMs >= cutoffMs || bar.OpenTimeMs >= lifetimeEnd) return (null, null, stopW, false);
                // A limit fills at its price once the bar trades through it; a stop fills past a crossing open.
                var f = limit
                    ? (side > 0 ? bar.Low < price ? price : default(int?) : bar.High > price ? price : default(int?))
                    : (side > 0 ? bar.High < price ? default(int?) : Math.Max(bar.Open, price) + slippageTicks
                               : bar.Low > price ? default(int?) : Math.Min(bar.Open, price) - slippageTicks);
                if (f is null) continue;
                fill = f.Value;
                // When the open was already on the fill side, a stop hit in the same bar exits at
                // the stop level. Otherwise it exits at the worse of the open and the stop.
                var filledAfterOpen = limit ? side > 0 ? bar.Open >= price : bar.Open <= price
                    : side > 0 ? bar.Open < price : bar.Open > price;
                for (var i = 0; i < widths; i++) stopByEntry[i] = fill!.Value - side * stopW[i];
                target = exit.TargetR > 0
                    ? fill!.Value + side * Math.Max(1, (int)Math.Round(exit.TargetR * stop0))
                    : null;
                // The fill bar can stop a width out, but it never reaches the target.
                for (var i = 0; i < widths; i++)
                    if (side > 0 ? bar.Low <= stopByEntry[i] : bar.High >= stopByEntry[i])
                    {
                        outByWidth[i] = (filledAfterOpen ? stopByEntry[i]
                            : side > 0 ? Math.Min(bar.Open, stopByEntry[i])
                            : Math.Max(bar.Open, stopByEntry[i])) - side * slippageTicks;
                        unresolved--;
                    }
                if (unresolved == 0) break;
                continue;
            }
            for (var i = 0; i < widths; i++)
                if (outByWidth[i] is null)
                {
                    int? exitPrice = null;
                    // The cutoff bar closes every open width at its open before stop or target are
                    // tested. The stop is tested before the target, so a bar touching both counts
                    // as a stop.
                    if (bar.OpenTimeMs >= cutoffMs) exitPrice = bar.Open - side * slippageTicks;
                    else if (side > 0 ? bar.Low <= stopByEntry[i] : bar.High >= stopByEntry[i])
                        exitPrice = (side > 0 ? Math.Min(bar.Open, stopByEntry[i])
                            : Math.Max(bar.Open, stopByEntry[i])) - side * slippageTicks;
                    else if (target is { } tgtP && (side > 0 ? bar.High > tgtP : bar.Low < tgtP)) exitPrice = tgtP;
                    if (exitPrice is not { } p) continue;
                    outByWidth[i] = p;
                    unresolved--;
                }
            if (unresolved == 0) break;
        }
        // An unfilled order is unresolved only if the bars ran out before its lifetime or the
        // cutoff ended. A fill with any width still open is always unresolved.
        return fill is null
            ? (null, null, stopW, scan < Math.Min(lifetimeEnd, cutoffMs))
            : unresolved > 0 ? (fill, null, stopW, true)
            : (fill, outByWidth.Select(x => x.Value).ToArray(), stopW, false);
    }
}
