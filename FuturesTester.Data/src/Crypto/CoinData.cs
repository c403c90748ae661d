namespace FuturesTester.Data.Crypto;

using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

/// <summary>
/// The order limits of one day, in lots of the instrument.
/// </summary>
/// <param name="QtyStep">quantity step of this day, in lots</param>
/// <param name="MinQty">minimal quantity, in lots (rounded up)</param>
/// <param name="MaxQty">maximal quantity, in lots</param>
/// <param name="MarketMaxQty">maximal market quantity, in lots</param>
/// <param name="MinNotional">minimal order value, in cash = price × quantity</param>
public sealed record OrderLimits(long QtyStep, long MinQty, long MaxQty, long MarketMaxQty, decimal MinNotional);

/// <summary>
/// One loaded USDT pair in integer units: prices in units of <c>10^(8 - PriceDecimals)</c> of 10⁻⁸ USDT,
/// volumes in lots of <c>10^(8 - QtyDecimals)</c> of 10⁻⁸ of the asset.
///
/// <para>
/// Every bar's OHLC must be a multiple of the price unit, every volume a multiple of the lot; otherwise loading fails.
/// </para>
///
/// <para>
/// A day is built from the stored minutes plus the REST tail; a day without traded minutes is skipped.
/// </para>
/// </summary>
public sealed class CoinData
{
    /// <summary>The number of distinct prices a day needs for the step "by prices".</summary>
    public const int MinDistinctPrices = 50;

    /// <summary>The pair's symbol.</summary>
    public string Symbol { get; }

    /// <summary>Price decimals: every bar's price is a multiple of <c>10^(8 - PriceDecimals)</c>.</summary>
    public int PriceDecimals { get; }

    /// <summary>Quantity decimals: every bar's quantity is a multiple of <c>10^(8 - QtyDecimals)</c>.</summary>
    public int QtyDecimals { get; }

    /// <summary>The instrument (<see cref="Instrument.Coin"/>).</summary>
    public Instrument Instrument { get; }

    /// <summary>The loaded days, ascending by date.</summary>
    public IReadOnlyList<CoinDay> Days { get; }

    private readonly Dictionary<DateOnly, int> _steps;
    private readonly IReadOnlyList<(DateOnly Day, SymbolParams? Params)> _params;
    private readonly IReadOnlyList<DateOnly> _observed;
    private readonly Dictionary<DateOnly, OrderLimits> _limits = new();

    private CoinData(string symbol, int priceDecimals, int qtyDecimals, List<CoinDay> days,
        IReadOnlyList<(DateOnly Day, SymbolParams? Params)> parameters, IReadOnlyList<DateOnly> observed)
    {
        _params = parameters;
        _observed = observed;
        Symbol = symbol;
        PriceDecimals = priceDecimals;
        QtyDecimals = qtyDecimals;
        Instrument = Instrument.Coin(symbol, priceDecimals, qtyDecimals);
        Days = days;
        // Maps each loaded day to its step for exact lookups; days not in the map fall back to the
        // scan in StepAt.
        _steps = days.ToDictionary(d => d.Date, d => d.StepUnits);
    }

    /// <summary>
    /// The price step at a moment (milliseconds), by its UTC day. A loaded day gives its own step;
    /// a day that was not loaded takes the step of the latest loaded day before it.
    /// With no earlier loaded day the step is unknown and an exception is thrown.
    /// </summary>
    public int StepAt(long ms)
    {
        DateOnly day = CryptoStore.UtcDay(ms);
        if (_steps.TryGetValue(day, out int exact)) return exact;
        // Days are ascending, so scanning from the end returns the latest loaded day strictly
        // before the asked one.
        for (int i = Days.Count - 1; i >= 0; i--) if (Days[i].Date < day) return Days[i].StepUnits;
        throw new InvalidDataException(
            $"{Symbol}: шаг цены на {day:yyyy-MM-dd} неизвестен — день не загружен");
    }

    /// <summary>The first day of the parameter history; <c>null</c> if there is none.</summary>
    public DateOnly? ParamsKnownFrom => _params.Count > 0 ? _params[0].Day : null;

    /// <summary>
    /// The latest known liquidation fee as a fraction (the stored value is in 10⁻⁸);
    /// <c>null</c> if there is no parameter history.
    /// </summary>
    public decimal? LiquidationFeeRate =>
        _params.Count > 0 ? (decimal)_params[^1].Params!.LiquidationFee / Fixed8.One : null;

    /// <summary>
    /// The order limits at a moment, by its UTC day, in lots; <c>null</c> if there is no parameter history.
    /// </summary>
    public OrderLimits? LimitsAt(long ms)
    {
        // Without any parameter history there is nothing to compute, and nothing is cached.
        if (_params.Count == 0) return null;
        DateOnly day = CryptoStore.UtcDay(ms);
        // Computed once per day and cached.
        lock (_limits) return _limits.TryGetValue(day, out OrderLimits? cached) ? cached : _limits[day] = LimitsOn(day);
    }

    /// <summary>Computes the order limits of one day from the parameter history.</summary>
    private OrderLimits LimitsOn(DateOnly day)
    {
        // Tries the parameters in force on the day first, then the latest entry at or before it,
        // and only then the earliest entry, so a day before the history still gets limits.
        SymbolParams? p = SymbolParamsLog.At(_params, day, _observed) ?? _params.LastOrDefault(x => x.Day <= day).Params
            ?? _params[0].Params!;
        long lot = QtyDivisor;
        // A step at or below one lot becomes one lot; a larger step must be a whole number of
        // lots, or the quantity grid would split a lot.
        if (p.StepSize > lot && p.StepSize % lot != 0)
            throw new InvalidDataException(
                $"{Symbol} {day:yyyy-MM-dd}: шаг количества {p.StepSize} (10⁻⁸) не кратен лоту {lot}");
        // MinQty rounds up so the minimum is never under the exchange value; MaxQty and
        // MarketMaxQty round down. With lot 1000, a MinQty of 1500 gives 2 lots and a MaxQty of
        // 1500 gives 1.
        return new OrderLimits(
            p.StepSize > lot ? p.StepSize / lot : 1,
            (p.MinQty + lot - 1) / lot,
            p.MaxQty / lot,
            p.MarketMaxQty / lot,
            (decimal)p.MinNotional / Fixed8.One);
    }

    /// <summary>10⁻⁸ in one price unit: <c>10^(8 - PriceDecimals)</c>.</summary>
    public long PriceDivisor => Pow10(Fixed8.Decimals - PriceDecimals);

    /// <summary>10⁻⁸ in one lot: <c>10^(8 - QtyDecimals)</c>.</summary>
    public long QtyDivisor => Pow10(Fixed8.Decimals - QtyDecimals);

    /// <summary>
    /// Load the pair for dates [<paramref name="from"/>; <paramref name="to"/>] inclusive.
    /// The stored minutes are the main source; the REST tail adds only the days after the last minute.
    ///
    /// <para>
    /// <paramref name="minPriceDecimals"/> is a floor for the price decimals (clamped to 0..8). The price grid is
    /// one for the whole range: the largest of the manifest's decimals, this floor and the decimals used by
    /// any day's tick size.
    /// </para>
    /// </summary>
    public static CoinData Load(CryptoStore store, string symbol, DateOnly from, DateOnly to, int minPriceDecimals = 0)
    {
        if (to < from) throw new ArgumentException($"{symbol}: {to:yyyy-MM-dd} раньше {from:yyyy-MM-dd}");
        if (!Instrument.IsCoin(symbol))
            throw new ArgumentException($"«{symbol}» — не монета USDT Binance (D-157)");

        // A pair without a manifest has not been imported yet.
        string manifest = store.ManifestPath(symbol);
        if (!File.Exists(manifest))
            throw new ArgumentException($"{symbol}: монета не загружена (нет {manifest}) — crypto-import --symbol {symbol}");
        SymbolManifest man = SymbolManifest.Load(manifest, symbol);
        var log = new SymbolParamsLog(store.Root);
        var history = log.Read().GetValueOrDefault(symbol)
            ?? new List<(DateOnly Day, SymbolParams? Params)>();
        IReadOnlyList<DateOnly> observed = log.ObservedDays();

        var raw = new Dictionary<DateOnly, List<CryptoBar>>();
        void Sink(CryptoBar minute)
        {
            DateOnly key = CryptoStore.UtcDay(minute.OpenTimeMs);
            if (!raw.TryGetValue(key, out List<CryptoBar>? bucket)) raw[key] = bucket = new List<CryptoBar>(1440);
            bucket.Add(minute);
        }

        long? lastMinute = null;
        foreach (var b in store.ReadMinutes(symbol, from, to))
        {
            Sink(b);
            lastMinute = b.OpenTimeMs;
        }
        // REST bars only from the day after the last minute up to the end of the range.
        DateOnly lastDay = lastMinute.HasValue ? CryptoStore.UtcDay(lastMinute.Value) : from.AddDays(-1);
        // Only bars after the last stored minute's day and inside the range are taken, so a day is
        // never built from both sources.
        foreach (var b in store.ReadRestTail(symbol))
            if (b.OpenTimeMs >= CryptoStore.DayStartMs(lastDay.AddDays(1))
                && b.OpenTimeMs < CryptoStore.DayStartMs(to.AddDays(1))
                && CryptoStore.UtcDay(b.OpenTimeMs) >= from)
                Sink(b);

        // Days are processed in ascending order; Nearest and StepAt depend on this order.
        List<DateOnly> orderedDays = raw.Keys.Order().ToList();

        // The exchange parameters in force on each day, if known.
        var paramByDay = orderedDays.ToDictionary(d => d, d => SymbolParamsLog.At(history, d, observed));
        // The price decimals: from the manifest, but no lower than the floor asked for
        // and the decimals used by any day's tick size.
        int priceDecimals = Math.Max(Math.Max(man.PriceDecimals, Math.Clamp(minPriceDecimals, 0, Fixed8.Decimals)),
            paramByDay.Values.Where(p => p is not null).Select(p => UsedDecimals(p!.TickSize)).DefaultIfEmpty(0).Max());
        // With 6 price decimals one price unit is 100 in 10⁻⁸, so a stored price of 12345600
        // becomes 123456 units.
        long divP = Pow10(Fixed8.Decimals - priceDecimals), divQ = Pow10(Fixed8.Decimals - man.QtyDecimals);

        // The step for days without parameters is settled only after every day is built, because
        // it may come from a neighbouring day.
        var built = new List<(DateOnly Day, Bar[] Bars, SymbolParams? Params, int? FromPrices, List<long> Prices, bool FromRestTail, long[] VoidMs)>(orderedDays.Count);
        // Buffers reused from day to day.
        var list = new List<Bar>(1440);
        // Room for four prices per bar, one day's worth of minutes.
        var prices = new List<long>(5760);      // the day's prices for the step "by prices", in units
        var voids = new List<long>();           // minutes without volume
        foreach (var day in orderedDays)
        {
            bool fromRestTail = day > lastDay;  // a day from the REST tail only
            SymbolParams? p = paramByDay[day];
            list.Clear();
            prices.Clear();
            voids.Clear();
            // A repeated or earlier open time throws, so a duplicated minute fails the load.
            long prev = long.MinValue;          // minutes must be strictly ascending
            foreach (var b in raw[day])
            {
                if (b.OpenTimeMs <= prev) throw new InvalidDataException($"{symbol} {day:yyyy-MM-dd}: минутки не по порядку");
                prev = b.OpenTimeMs;
                // A zero-volume minute is kept only as a time in the voids and never becomes a
                // bar, so its prices are never checked against the grid.
                if (b.Volume == 0) { voids.Add(b.OpenTimeMs); continue; }   // a minute without trades
                var bar = new Bar(b.OpenTimeMs,
                    Units(symbol, b.Open, divP, b.OpenTimeMs), Units(symbol, b.High, divP, b.OpenTimeMs),
                    Units(symbol, b.Low, divP, b.OpenTimeMs), Units(symbol, b.Close, divP, b.OpenTimeMs),
                    Lots(symbol, b.Volume, divQ, b.OpenTimeMs));
                // All four prices go into the sample, but only when there are no parameters, since
                // otherwise the tick size sets the step.
                if (p is null) { prices.Add(bar.Open); prices.Add(bar.High); prices.Add(bar.Low); prices.Add(bar.Close); }
                list.Add(bar);
            }
            // Frees each day's raw minutes as soon as they are converted, so only one raw day is
            // held at a time.
            raw.Remove(day);        // the day's minutes are no longer needed
            if (list.Count == 0) continue;      // a day without traded minutes is skipped
            // With known parameters the tick size sets the step and must fit the price unit.
            // Without them the step comes from the day's own prices, if there are enough of them;
            // otherwise from the nearest day that has one, and as a last resort strictly from the day's prices.
            if (p is not null)
            {
                // A zero or negative tick size is refused as well, since it would give no usable
                // step.
                if (p.TickSize <= 0 || p.TickSize % divP != 0)
                    throw new InvalidDataException($"{symbol} {day:yyyy-MM-dd}: шаг цены {p.TickSize} (10⁻⁸) не кратен единице {divP}");
            }

            int? fromPrices = p is null && EnoughPrices(prices) ? StepOfPrices(prices) : null;
            // The prices are kept only for a day that may need the strict step "by prices".
            var pricesCopy = p is null && fromPrices is null ? prices.ToList() : null;
            built.Add((day, list.ToArray(), p, fromPrices, pricesCopy!, fromRestTail, voids.ToArray()));
        }

        // Only steps found from a day's own prices are here; parameter steps are left out, so
        // Nearest borrows only steps derived from prices.
        var steps = built.Select(b => b.FromPrices).ToArray();
        var days = new List<CoinDay>(built.Count);
        for (int i = 0; i < built.Count; i++)
        {
            var b = built[i];
            (int step, StepSource takenFrom) = b.Params is not null ? (checked((int)(b.Params.TickSize / divP)), StepSource.Parameters)
                : b.FromPrices is int bp ? (bp, StepSource.Prices)
                : Nearest(steps, i) is int near ? (near, StepSource.NearDay)
                : (StepOfPrices(b.Prices, strict: true), StepSource.ThinPrices);
            days.Add(new CoinDay(b.Day, b.Bars, step, takenFrom, b.FromRestTail, b.VoidMs));
        }
        return new CoinData(symbol, priceDecimals, man.QtyDecimals, days, history, observed);
    }

    private static int Units(string symbol, long fixed8, long divisor, long atMs)
    {
        // Zero and negative prices are refused together with prices that are off the unit grid.
        if (fixed8 <= 0 || fixed8 % divisor != 0)
            throw new InvalidDataException($"{symbol} {atMs}: цена {fixed8} (10⁻⁸) не кратна единице {divisor}");
        long u = fixed8 / divisor;
        // Bars store prices as int, so a price too large in these units cannot be loaded.
        if (u > int.MaxValue)
            throw new InvalidDataException(
                $"{symbol} {atMs}: цена {fixed8} (10⁻⁸) в единицах {divisor} больше int — монета в этих единицах не считается (D-157)");
        return (int)u;
    }

    private static long Lots(string symbol, long fixed8, long lot, long atMs)
    {
        if (fixed8 % lot != 0)
            throw new InvalidDataException($"{symbol} {atMs}: объём {fixed8} (10⁻⁸) не кратен лоту {lot}");
        return fixed8 / lot;
    }

    /// <summary>Whether there are at least <see cref="MinDistinctPrices"/> distinct prices.</summary>
    public static bool EnoughPrices(IReadOnlyList<long> prices) =>
        prices.Distinct().Take(MinDistinctPrices).Count() >= MinDistinctPrices;

    /// <summary>The nearest known step: first looking back, then ahead; <c>null</c> if none.</summary>
    private static int? Nearest(int?[] steps, int i)
    {
        // Looks back first, so an earlier day's step wins over a later one at any distance.
        for (int k = i - 1; k >= 0; k--) if (steps[k] is int b) return b;
        for (int k = i + 1; k < steps.Length; k++) if (steps[k] is int a) return a;
        return null;
    }

    /// <summary>
    /// How many decimals a value in 10⁻⁸ uses: 8 minus the number of trailing zeros (at most 8).
    /// </summary>
    internal static int UsedDecimals(long fixed8)
    {
        int dec = Fixed8.Decimals;
        // A zero value loops until dec reaches 0, so it reports 0 decimals.
        while (dec > 0 && fixed8 % 10 == 0) { fixed8 /= 10; dec--; }
        return dec;
    }

    /// <summary>
    /// The step "by prices", in units: the largest step of the form 1, 2, 2.5 or 5 × 10ⁿ, not above the lowest
    /// price, that divides the prices. With <paramref name="strict"/> every price must be a multiple of it;
    /// otherwise up to one price in 500 (at least one) may deviate.
    /// </summary>
    public static int StepOfPrices(IReadOnlyList<long> prices, bool strict = false)
    {
        if (prices.Count == 0) throw new ArgumentException("A day without prices has no step");
        // Tolerates stray prices: 1000 prices allow 2 off the step, and under 1000 prices allow 1.
        long allowed = strict ? 0 : Math.Max(1, prices.Count / 500);
        long low = prices.Min(), best = 1;
        // The bit limit keeps 5 × bit inside long and the candidates near int range; cand <= low
        // keeps the step no larger than the lowest price.
        for (long bit = 1; bit <= low && bit <= int.MaxValue / 10; bit *= 10)
            foreach (long cand in new[] { bit, 2 * bit, 5 * bit / 2, 5 * bit })
                if (cand > best && cand <= low && cand <= int.MaxValue)
                {
                    int bad = 0;
                    // Stops counting once the allowance is passed, since the candidate is already
                    // rejected.
                    foreach (long p in prices) if (p % cand != 0 && ++bad > allowed) break;
                    if (bad <= allowed) best = cand;
                }
        return (int)best;
    }

    /// <summary>
    /// A negative exponent returns 1, so decimals above 8 give a unit of 10⁻⁸.
    /// </summary>
    private static long Pow10(int e) { long v = 1; for (int i = 0; i < e; i++) v *= 10; return v; }
}
