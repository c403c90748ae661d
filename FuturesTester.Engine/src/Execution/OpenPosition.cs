using System.Runtime.CompilerServices;

namespace FuturesTester.Engine.Execution;

/// <summary>
/// A live position: side, quantity still open, protective stop, and the targets
/// it is working. The target set is copied from the request, so a position never
/// reaches back into a plan.
/// </summary>
public sealed class OpenPosition
{
    internal OpenPosition(TradeSide side, int entryPriceTicks, int quantity,
        int stopPriceTicks, long entryBarMs,
        IReadOnlyList<ProfitTarget> targets)
    {
        Side = side;
        EntryPriceTicks = entryPriceTicks;
        RemainingQuantity = quantity;
        StopPriceTicks = stopPriceTicks;
        EntryBarMs = entryBarMs;
        // This copies the list, so later changes to the caller's list never reach this position.
        Targets = targets.ToList();
    }

    /// <summary>Position side.</summary>
    public TradeSide Side { get; }

    /// <summary>The price the entry filled at. Ticks, not money.</summary>
    public int EntryPriceTicks { get; }

    /// <summary>Quantity still open.</summary>
    public int RemainingQuantity { get; internal set; }

    /// <summary>The protective stop, in ticks.</summary>
    public int StopPriceTicks { get; internal set; }

    /// <summary>The bar the fill happened on. Time only - no index.</summary>
    public long EntryBarMs { get; }

    internal List<ProfitTarget> Targets { get; }
    /// <summary>
    /// Being a set, repeated calls add a target only once. Nothing shown here removes one, so a
    /// target stays taking.
    /// </summary>
    internal HashSet<ProfitTarget> TakingTargets { get; } = new();

    /// <summary>The targets this position is (or was) working.</summary>
    public IReadOnlyList<ProfitTarget> WorkingTargets => Targets;

    /// <summary>
    /// Whether the entry filled inside the bar rather than at its open.
    /// </summary>
    internal bool OpenedInsideBar { get; init; }

    /// <summary>How the entry was placed.</summary>
    internal EntryKind EntryKind { get; init; }

    /// <summary>
    /// The level function maps each target's price before it is compared with the entry.
    /// </summary>
    internal void MarkTaking(Func<int, int> level)
    {
        // A target is "taking" once its level is reachable from the entry. It
        // stays taking afterwards.
        foreach (var t in Targets)
        {
            // The cast of Side scales the difference, so its numeric value sets the direction.
            // With a value of 1 and entry 100, a level of 100 gives 0 and is taking, while 105
            // gives 5 and is not.
            var diff = (level(t.PriceTicks) - EntryPriceTicks) * (int)Side;
            // Zero counts as reachable, so a level equal to the entry marks the target.
            if (diff <= 0)
                TakingTargets.Add(t);
        }
    }
}
