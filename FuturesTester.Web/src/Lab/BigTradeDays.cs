using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web.Lab;

/// <summary>Where the day's ticks come from.</summary>
public interface ITickDays
{
    /// <summary>One day's ticks, time-sorted, <c>null</c> when the day isn't stored.</summary>
    IReadOnlyList<Tick>? Load(ContractSymbol contract, DateOnly tradingDate);
}

/// <summary>Tick days kept in the data store under one source, Rithmic by default.</summary>
public sealed class StoredTickDays(FuturesTester.Data.Import.DataStore store, string source = "rithmic") : ITickDays
{
    /// <inheritdoc />
    public IReadOnlyList<Tick>? Load(ContractSymbol contract, DateOnly tradingDate)
    {
        var path = store.TickPath(source, contract, tradingDate);
        // A missing file maps to null, which Day caches just like a loaded day.
        return File.Exists(path) ? TickFile.Read(path) : null;
    }
}

/// <summary>One print above the day's big-trade size.</summary>
/// <param name="TimeMs">Its timestamp, UTC.</param>
/// <param name="PriceTicks">Its price, in ticks.</param>
/// <param name="Volume">Its contracts — for an aggregated coin print, the USDT notional, since a BTC size is no trade size.</param>
/// <param name="Side">Who lifted it.</param>
/// <param name="Qty">The base-asset quantity traded, kept beside the notional <c>Volume</c> for a coin print; 0 for a futures print, whose <c>Volume</c> is already its size.</param>
public readonly record struct BigPrint(long TimeMs, double PriceTicks, int Volume, Data.MotiveWave.Aggressor Side, double Qty = 0);

/// <summary>The bold size parameters.</summary>
public sealed record BigTradeSettings(
    int Asia, int Europe, int Us,
    TimeOnly EuropeOpen, TimeOnly UsOpen,
    int? AutoPercent = null)
{
    /// <summary>The days sampled for the automatic threshold.</summary>
    public const int AutoDays = 20;
    /// <summary>
    /// Asia 50, Europe 50, US 100 contracts, with Europe from 03:00 and US from 09:30 New York
    /// time.
    /// </summary>
    public static readonly BigTradeSettings Default = new(50, 50, 100, new TimeOnly(3, 0), new TimeOnly(9, 30));

    public int Threshold(TradeSession session) => session == TradeSession.Asia ? Asia
        : session == TradeSession.Europe ? Europe : Us;

    /// <summary>The volume at the percent rank of the volumes, largest first.</summary>
    public static int? AutoThreshold(IEnumerable<int> volumes, int percent)
    {
        var sorted = volumes.OrderByDescending(v => v).ToArray();
        if (sorted.Length == 0) return null;
        // Rounds the rank up and to at least 1; e.g. 37 volumes at 10 percent gives ceil(3.7)=4,
        // so the fourth largest is returned.
        var count = Math.Max(1, (int)Math.Ceiling(sorted.Length * percent / 100.0));
        // Clamped so a percent above 100 returns the smallest volume rather than indexing past the
        // end.
        return sorted[Math.Min(count, sorted.Length) - 1];
    }

    /// <summary>The day's two session boundaries, UTC.</summary>
    public (long Europe, long Us) Bounds(DateOnly tradingDate) =>
        (Data.Calendar.TradingCalendar.NewYorkToUtcMs(tradingDate.ToDateTime(EuropeOpen)),
         Data.Calendar.TradingCalendar.NewYorkToUtcMs(tradingDate.ToDateTime(UsOpen)));

    /// <summary>The session a timestamp falls into.</summary>
    public static TradeSession SessionOf(long timeMs, (long Europe, long Us) bounds) =>
        timeMs < bounds.Europe ? TradeSession.Asia : timeMs < bounds.Us ? TradeSession.Europe : TradeSession.Us;
}

/// <summary>
/// A day's big trades, aggregated by timestamp, from the stored ticks.
/// </summary>
/// <remarks>
/// The ticks of one timestamp form a block whose buy and sell volumes are summed separately; side-less ticks are
/// skipped. The side resolved first in a block is emitted first.
/// <para>The kept prints are those carrying at least <see cref="Floor"/> contracts on a side.</para>
/// </remarks>
public sealed class BigTradeDays(ITickDays source,
    Func<ContractSymbol, DateOnly, BigPrint[]>? coinPrints = null)
{
    /// <summary>The common floor for a big trade.</summary>
    public const int Floor = 10;

    /// <summary>The most coin days kept in memory at once.</summary>
    public const int MaxCoinDays = 450;

    private readonly Queue<(ContractSymbol, DateOnly)> _coinOrder = new();
    private readonly Dictionary<(ContractSymbol, DateOnly), BigPrint[]> _days = [];

    /// <summary>One day's prints, timestamp order, <c>null</c> when the tick day is not stored.</summary>
    public BigPrint[]? Day(ContractSymbol contract, DateOnly tradingDate)
    {
        lock (_days)
        {
            // With a coin source the tick source is never read; coin days are bounded by
            // MaxCoinDays, futures days are cached without limit.
            if (coinPrints is not null)
            {
                // Keep the most recent coin days rather than either none or all.
                if (_days.TryGetValue((contract, tradingDate), out var kept)) return kept;
                var built = coinPrints(contract, tradingDate);
                if (built is not null)
                {
                    // A null coin day is not cached, so it is rebuilt on every request.
                    _days[(contract, tradingDate)] = built;
                    _coinOrder.Enqueue((contract, tradingDate));
                    while (_coinOrder.Count > MaxCoinDays) if (_coinOrder.TryDequeue(out var old)) _days.Remove(old);
                }
                return built;
            }
            if (!_days.TryGetValue((contract, tradingDate), out var prints))
            {
                var ticks = source.Load(contract, tradingDate);
                // A missing tick day is cached as null too, so the file is checked only once per
                // contract and date.
                _days[(contract, tradingDate)] = prints = ticks is null ? null : Fold(ticks);
            }
            return prints;
        }
    }

    /// <summary>Folds time-sorted ticks into the day's prints.</summary>
    public static BigPrint[] Fold(IReadOnlyList<Tick> ticks)
    {
        var result = new List<BigPrint>();
        var start = 0;
        while (start < ticks.Count)
        {
            var ms = ticks[start].TimeMs;
            long buy = 0, sell = 0;
            double buyNotional = 0, sellNotional = 0;
            // Unknown until a sided tick appears; a block of only side-less ticks emits nothing.
            var firstSide = Data.MotiveWave.Aggressor.Unknown;  // the block's first resolved side
            // Relies on the ticks being time-sorted; an out-of-order timestamp would split one
            // timestamp into two blocks.
            for (; start < ticks.Count && ticks[start].TimeMs == ms; start++)
            {
                var t = ticks[start];
                if (t.Side == Data.MotiveWave.Aggressor.Unknown) continue;
                if (firstSide == Data.MotiveWave.Aggressor.Unknown) firstSide = t.Side;
                // Notional is kept in double so the mean price stays fractional; e.g. 5 at 100 and
                // 15 at 102 emits 20 at 101.5.
                if (t.Side == Data.MotiveWave.Aggressor.Buy) { buy += t.Size; buyNotional += (double)t.Price * t.Size; }
                else { sell += t.Size; sellNotional += (double)t.Price * t.Size; }
            }
            // The block's first resolved side is emitted first.
            if (firstSide == Data.MotiveWave.Aggressor.Sell)
            {
                Emit(sell, sellNotional, Data.MotiveWave.Aggressor.Sell);
                Emit(buy, buyNotional, Data.MotiveWave.Aggressor.Buy);
            }
            else
            {
                Emit(buy, buyNotional, Data.MotiveWave.Aggressor.Buy);
                Emit(sell, sellNotional, Data.MotiveWave.Aggressor.Sell);
            }
            // Keeps a side's total once it reaches the floor, priced at its volume-weighted mean.
            void Emit(long volume, double notional, Data.MotiveWave.Aggressor side)
            {
                // Floor is applied per side after summing, so 6 buys and 6 sells at one timestamp
                // both drop while 12 buys kept.
                if (volume >= Floor)
                    result.Add(new(ms, notional / volume, (int)Math.Min(volume, int.MaxValue), side));
            }
        }
        return [.. result];
    }
}
