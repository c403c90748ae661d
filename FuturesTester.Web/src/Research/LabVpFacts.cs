using FuturesTester.Levels;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>Минутные факты volume profile в исследовании «Роботы и эксперименты»: непробитые торгуемые уровни из снимка и ATR(M5).</summary>
public sealed class LabVpFacts(LevelsService levels, MarketFeatures features) : IVpMinuteFacts
{
    public IReadOnlyList<int> Levels(int i)
    {
        // The snapshot is taken on every call and the index i is not used, so the result is the
        // current snapshot whatever the minute.
        var snapshot = levels.Snapshot(MarketFeatures.Levels);
        // Until the snapshot is ready for trading no levels are reported.
        if (!snapshot.IsReadyForTrading) return [];
        // Only levels that are not broken and not excluded from trading are returned, as prices in
        // ticks.
        return snapshot.Levels.Where(l => l.BreakStatus == LevelBreakStatus.Unbroken && !l.ExcludeFromTrading)
            .Select(l => l.PriceTicks).ToArray();
    }

    /// <summary>ATR(M5) на минуте.</summary>
    public double? Atr(int i) => features.AtrM5Exact(i);
}
