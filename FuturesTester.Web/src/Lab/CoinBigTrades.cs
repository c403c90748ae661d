using FuturesTester.Data.Crypto;
using FuturesTester.Data.MotiveWave;

namespace FuturesTester.Web.Lab;

/// <summary>A coin's big trades, from its verified daily trade archive.</summary>
/// <remarks>
/// Fills fold per timestamp like the futures ticks, but a print's volume is its USDT notional rather than its
/// base quantity, which is kept beside it. The taker side comes from each row's buyer-is-maker flag.
/// </remarks>
public static class CoinBigTrades
{
    /// <summary>The common floor for a big trade, in USDT.</summary>
    public const int Floor = 10_000;

    /// <summary>One day's prints, <c>null</c> when no verified archive covers it.</summary>
    public static BigPrint[]? Day(CryptoStore store, string symbol, DateOnly day, int priceDecimals) =>
        store.ReadTrades(symbol, day) is { } read ? Fold(read.Item1, priceDecimals) : null;

    /// <summary>Folds time-sorted trades into the day's prints.</summary>
    public static BigPrint[] Fold(IReadOnlyList<CryptoTrade> trades, int priceDecimals)
    {
        // Prices and quantities are stored scaled by 1e8; this turns a raw price into ticks of
        // priceDecimals places, e.g. 2 decimals gives 1e-6 per raw unit.
        var ticksPerUnit = Math.Pow(10, priceDecimals) / 1e8;  // a trade's price is raw fixed point
        var result = new List<BigPrint>();
        var start = 0;
        while (start < trades.Count)
        {
            var ms = trades[start].TimeMs;
            double buy = 0, sell = 0, buyUsdt = 0, sellUsdt = 0, buyPx = 0, sellPx = 0;
            var firstSide = Aggressor.Unknown;  // the block's first resolved side
            for (; start < trades.Count && trades[start].TimeMs == ms; start++)
            {
                var t = trades[start];
                var qty = t.Qty / 1e8;
                var usdt = t.Price / 1e8 * qty;
                // A maker buyer means the taker sold, so the print is a sell.
                var side = t.BuyerIsMaker ? Aggressor.Sell : Aggressor.Buy;  // the maker was the resting side
                if (firstSide == Aggressor.Unknown) firstSide = side;
                if (side == Aggressor.Buy) { buy += qty; buyUsdt += usdt; buyPx += t.Price * ticksPerUnit * qty; }
                else { sell += qty; sellUsdt += usdt; sellPx += t.Price * ticksPerUnit * qty; }
            }
            // The block's first resolved side is emitted first.
            if (firstSide == Aggressor.Sell)
            {
                Emit(sell, sellUsdt, sellPx, Aggressor.Sell);
                Emit(buy, buyUsdt, buyPx, Aggressor.Buy);
            }
            else
            {
                Emit(buy, buyUsdt, buyPx, Aggressor.Buy);
                Emit(sell, sellUsdt, sellPx, Aggressor.Sell);
            }

            // A side's volume is its USDT notional, its price the quantity-weighted mean in ticks, and its Qty
            // the base quantity.
            void Emit(double qty, double usdt, double px, Aggressor side)
            {
                // Floor is tested on USDT notional, so 10,000 USDT is the minimum whatever the
                // coin's price.
                if (usdt >= Floor)
                    result.Add(new(ms, px / qty, (int)Math.Min(usdt, int.MaxValue), side, qty));
            }
        }
        return [.. result];
    }
}
