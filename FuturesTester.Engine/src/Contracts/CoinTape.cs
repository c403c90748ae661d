/*
 * Loads a coin's trades one UTC day at a time from the store, converting raw 10⁻⁸ prices and
 * quantities into whole ticks and lots. It keeps a short most-recently-used list of days. Readers
 * from NewReader share that cache and hand out trades minute by minute. Each reader skips trades
 * it has already returned.
 */
using FuturesTester.Data.Crypto;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Sessions;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Engine.Contracts;

/// <summary>
/// Сделки монеты по дням по требованию. Хранит несколько последних прочитанных — переход между
/// сутками не перечитывает дневной архив. Сутки без архива — null; порча бросает.
/// </summary>
public sealed class CoinTape
{
    private CryptoStore _store;
    private CoinData _coin;
    private int _keepDays;
    
    /// <summary>Последние прочитанные сутки: попадание переносится в начало, вытеснение — с конца.</summary>
    private readonly LinkedList<(DateOnly Day, Lazy<TapeTrade[]> Trades)> _cache = new();
    private readonly HashSet<DateOnly> _stored;
    private readonly object _lock = new();

    public CoinTape(CryptoStore store, CoinData coin, int keepDays = 3)
    {
        _store = store;
        _coin = coin;
        _keepDays = keepDays;
        // The day index is read once, so days added to the store later are reported as missing.
        _stored = new HashSet<DateOnly>(_store.TradeDays(_coin.Symbol));
    }
    
    /// <summary>Суток с архивом — по индексу, без чтения дней.</summary>
    public IReadOnlyCollection<DateOnly> Days => _stored;
    
    public ITradeTape NewReader() => new Reader(this);

    /// <summary>Сделки дня; null — архива нет; порча — исключение операции.</summary>
    public TapeTrade[]? Day(DateOnly day)
    {
        // Days missing from the index return null without creating a cache entry.
        if (!_stored.Contains(day)) return null;
        
        Lazy<TapeTrade[]>? trades = null;
        lock (_lock)
        {
            for (var node = _cache.First; node is not null; node = node.Next)
            {
                if (node.Value.Day != day) continue;
            
                // Moving a hit to the front means RemoveLast always evicts the least recently used
                // day.
                _cache.Remove(node);
                _cache.AddFirst(node);
                trades = node.Value.Trades;
                break;
            }
        
            if (trades is null)
            {
                // The Lazy in thread-safe mode lets the read run outside the lock, and only once
                // per cached day even under concurrent callers; a thrown read error is cached and
                // rethrown on later calls while the entry stays in the list.
                trades = new Lazy<TapeTrade[]>(
                    () =>
                    {
                        var read = _store.ReadTrades(_coin.Symbol, day);
                        // An indexed day whose archive reads as null yields null from Day.
                        if (read is null) return null!;

                        (List<CryptoTrade> trades, _) = read.Value;
                        
                        return trades.Select(Convert).ToArray();
                    },
                    true);
            
                _cache.AddFirst((day, trades));
                while (_cache.Count > _keepDays) _cache.RemoveLast();
            }
        }
        // Evaluating outside the lock keeps a slow read from blocking lookups of other days.
        return trades.Value;
    }

    private TapeTrade Convert(CryptoTrade trade)
    {
        var unitsPerTick = _coin.PriceDivisor;
        var unitsPerLot = _coin.QtyDivisor;
        
        // With a divisor of 100, a price of 6500012300 becomes 65000123 ticks, while 6500012350
        // throws.
        if (trade.Price <= 0 || trade.Price % unitsPerTick != 0 || trade.Price / unitsPerTick > int.MaxValue)
            throw new InvalidDataException(
                $"{_coin.Symbol} {trade.TimeMs}: цена сделки {trade.Price} (10⁻⁸) не в единицах {unitsPerTick}");
        
        if (trade.Qty <= 0 || trade.Qty % unitsPerLot != 0)
            throw new InvalidDataException(
                $"{_coin.Symbol} {trade.TimeMs}: объём сделки {trade.Qty} (10⁻⁸) не кратен лоту {unitsPerLot}");

        return new TapeTrade(trade.TimeMs, (int) (trade.Price / unitsPerTick), trade.Qty / unitsPerLot,
            trade.BuyerIsMaker);
    }
    
    /// <summary>Чтение ленты по минутам: сделки, уже отданные в прежних минутах, повторно не
    /// отдаются.</summary>
    private sealed class Reader(CoinTape tape) : ITradeTape
    {
        /// <summary>До какого времени сделки уже отданы.</summary>
        private long _handedUntilMs = long.MinValue;

        public IReadOnlyList<TapeTrade>? Minute(long minuteOpenMs)
        {
            var trades = tape.Day(CryptoStore.UtcDay(minuteOpenMs));
                
            if (trades is null) return null;

            // If an earlier call reached 120000, asking again for minute 60000 gives from = to =
            // 120000 and returns an empty list, not null.
            long fromMs = Math.Max(minuteOpenMs, _handedUntilMs);
            long toMs = minuteOpenMs + CryptoStore.MsPerMinute;
            _handedUntilMs = Math.Max(_handedUntilMs, toMs);

            var begin = 0;
            var end = trades.Length;
            
            while (begin < end)
            {
                // This lower-bound search finds the first trade at or after fromMs and assumes the
                // day's trades are sorted by time.
                var mid = (begin + end) >>> 1;
                
                if (trades[mid].TimeMs < fromMs) begin = mid + 1;
                else end = mid;
            }

            List<TapeTrade> minute = [];
            for (var i = begin; i < trades.Length && trades[i].TimeMs < toMs; i++) minute.Add(trades[i]);
            
            return minute;
        }
    }
}
