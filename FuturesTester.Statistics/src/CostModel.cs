using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Execution;

namespace FuturesTester.Statistics;

/// <summary>The modelled cost of one trade: commission either side plus stop slippage both ways, i.e.
/// everything between the planned entry and the realised exit except price movement and gap overshoot.
/// <see cref="From"/> takes the engine's costing, so the trades it prices match what the engine booked.
/// When StepAt is set, prices snap to its grid at the given instant. When SlippageRate is also set,
/// slippage is a fraction of the stop price rounded up to that grid. Fees replaces the flat
/// commission with percent maker and taker rates.</summary>
public sealed record CostModel(Instrument Instrument, decimal CommissionPerSide, int StopSlippageTicks,
                               Func<long, int>? StepAt = null, PercentFees? Fees = null, decimal? SlippageRate = null,
                               IReadOnlyDictionary<long, bool>? EntryRests = null,
                               IReadOnlyDictionary<long, decimal>? Fundings = null)
{
    /// <summary>The costing of a run the way its engine carried it, so display and census agree with
    /// what was booked.</summary>
    public static CostModel From(ExecutionEngine engine) =>
        new(engine.Instrument, engine.CommissionPerSide, engine.StopSlippageTicks, engine.OrderStepAt, engine.Fees,
            engine.SlippageRate, engine.EntryRests, engine.Fundings is null ? null : engine.FundingByEntry);

    /// <summary>One contract's risk from a run the way its engine carried it: distance plus slippage at the
    /// tick value, or, for a percent fees engine, the full <see cref="RiskDollars"/> pricing.</summary>
    public static decimal PerContract(ExecutionEngine engine, TradeSide side, int entry, int stop, EntryKind kind,
                                      long atMs) => engine.Fees is null
        ? (Math.Abs((long)entry - stop) + engine.StopSlippageTicks) * engine.Instrument.TickValue
        : From(engine).RiskDollars(side, entry, stop, 1, atMs, kind);

    /// <summary>Initial risk in dollars: the planned entry to initial stop distance in ticks, plus stop
    /// slippage, times the tick value and the number of contracts, plus commission both sides or, with
    /// Fees, the entry fee at the maker or taker rate and the exit fee at the taker rate. Throws
    /// InvalidDataException when the stop is not on the loss side of the entry or the quantity is not
    /// positive. With StepAt the stop and the entry snap to the grid at the given instant: the stop away
    /// from the entry, a stop entry up against the trade and a limit entry in its favour.</summary>
    public decimal RiskDollars(TradeSide side, int plannedEntryTicks, int initialStopTicks, int quantity,
                               long atMs = 0, EntryKind? kind = null, bool? rests = null)
    {
        if (StepAt is not null)
        {
            var step = StepAt(atMs);

            // Rounds to a multiple of step; with step 4, 10 goes to 12 up or 8 down, and 8 stays
            // 8.
            int Grid(int price, bool up)
            {
                if (price % step == 0)
                    return price;
                // checked, so rounding up past int.MaxValue throws instead of wrapping.
                return up ? checked(price - price % step + step) : price - price % step;
            }

            var isLong = side == TradeSide.Long;
            // The stop snaps away from the entry (down for a long, up for a short), so snapping
            // can only widen the risk, never shrink it.
            initialStopTicks = Grid(initialStopTicks, !isLong);
            if (kind == EntryKind.Stop)
                plannedEntryTicks = Grid(plannedEntryTicks, isLong);
            else if (kind == EntryKind.Limit)
                plannedEntryTicks = Grid(plannedEntryTicks, !isLong);
        }

        // Multiplying by the side's value makes a correctly placed stop positive for either
        // direction; a long from 100 with its stop at 96 gives 4.
        var distance = ((long)plannedEntryTicks - initialStopTicks) * (int)side;
        // Checked after snapping, so a stop that snaps onto the entry is rejected too.
        if (distance <= 0 || quantity <= 0)
            throw new InvalidDataException("Initial stop must be on the loss side of the planned entry");

        long slippage;
        if (StepAt is null)
        {
            slippage = StopSlippageTicks;
        }
        else if (SlippageRate is { } rate)
        {
            var step = StepAt(atMs);
            // A fraction of the stop price, rounded up to whole steps; a stop at 1000 with rate
            // 0.001 and step 4 gives 0.25 steps, then 1 step, which is 4 ticks.
            slippage = (long)Math.Ceiling(initialStopTicks * rate / step) * step;
        }
        else
        {
            // Without a rate, StopSlippageTicks counts grid steps rather than raw ticks.
            slippage = (long)StopSlippageTicks * StepAt(atMs);
        }

        if (Fees is { } fees)
        {
            // The exit price is the stop pushed past by slippage against the trade, so the taker
            // fee is charged on that fill.
            var exitTicks = initialStopTicks - (int)side * slippage;
            var entryNotional = (decimal)plannedEntryTicks * quantity * Instrument.TickValue;
            // An explicit rests value wins; otherwise only limit entries pay the maker rate.
            var entryFee = entryNotional * ((rests ?? kind == EntryKind.Limit) ? fees.Maker : fees.Taker);
            var exitFee = (decimal)exitTicks * quantity * Instrument.TickValue * fees.Taker;
            return (distance + slippage) * Instrument.TickValue * quantity + entryFee + exitFee;
        }

        // The flat commission is charged on entry and exit, per contract.
        return (distance + slippage) * Instrument.TickValue * quantity + 2m * CommissionPerSide * quantity;
    }
}
