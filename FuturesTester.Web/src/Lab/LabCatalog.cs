/*
 * Builds and caches, once per instrument root, a continuous series and the minute tape over it,
 * and opens replay sessions on those shared tapes. Coin roots are rebuilt when the write times of
 * their minute files change. Sessions are created by Start and held in a bounded in-memory map
 * that drops the oldest first. When a store directory is given, they are also written to disk and
 * rebuilt from it by Find and Saved. Coin sessions get a money factory backed by a per-tape
 * holder, which recomputes when the coin's trade, mark, funding or margin files change. Load must
 * run before any `_coins` lookup, because only the coin loader fills that map.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Statistics;
using GC = System.GC;

namespace FuturesTester.Web.Lab;

/// <summary>Инструмент вкладки «Реплей»: минутки есть → доступен.</summary>
public sealed record LabInstrument(string Root, string Name, bool HasData, string? Note,
     string? FirstDate, string? LastDate,
     decimal TickSize, decimal TickValue, string RthStartNy);


/// <summary>
/// Реестр инструментов и их минуток для Replay Lab. Минутный архив строится один раз
/// на инструмент и кешируется вместе с непрерывным рядом; у сессий
/// разные даты, но один общий холст.
/// Сессии, вытесненные из памяти, поднимаются по id с диска.
/// </summary>
public sealed class LabCatalog(string dataRoot, string? storeDir = null)
{
    /// <summary>
    /// Null when no store directory is given: Save then does nothing, Find sees only sessions in
    /// memory, and Saved yields nothing.
    /// </summary>
    private readonly LabStore? _store = storeDir is null ? null : new LabStore(storeDir);

    /// <summary>
    /// Serializes rebuilding a session from disk, so two concurrent Find calls for one id build a
    /// single session.
    /// </summary>
    private readonly object _restoreGate = new();
    /// <summary>
    /// Start date of every futures series. It depends on DataStore.Sharded.
    /// </summary>
    private static readonly DateOnly FirstVerifiedDate = DataStore.Sharded ? new(2014, 5, 11) : new(2022, 5, 3);

    private const int MaxSessions = 8;
    /// <summary>
    /// GetOrAdd may call its factory more than once under contention, but only one Lazy is stored,
    /// so the heavy build runs once per root. A Lazy also keeps a thrown exception, which is why
    /// the coin path removes the entry on failure.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<(Engine.Contracts.ContinuousSeries Series, MinuteTape Tape)>> _data = new();
    private readonly ConcurrentDictionary<Guid, LabSession> _sessions = new();
    private readonly BigTradeDays _bigTrades = new(new StoredTickDays(new DataStore(dataRoot), "rithmic"), null);
    /// <summary>
    /// Ids in the order they were remembered; each Remember call adds one entry, and eviction reads
    /// from the front.
    /// </summary>
    private readonly ConcurrentQueue<Guid> _order = new();

    private static readonly (string Root, string Name)[] Roots = Instrument.All.Select(i => (i.Root, i.Name)).ToArray();

    /// <summary>Инструменты монет: известны после загрузки их минуток.</summary>
    private readonly ConcurrentDictionary<string, Instrument> _coins = new();
    /// <summary>Отметка времени файлов минуток монеты, по которой собран кеш.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _coinStamps = new();
    /// <summary>
    /// Keyed weakly by tape instance, so a holder lives only as long as its tape stays reachable
    /// from the cache or from sessions.
    /// </summary>
    private readonly ConditionalWeakTable<MinuteTape, CoinMoneyHolder> _coinMoney = new();
    /// <summary>
    /// Keyed by root and price decimals, for example "X:2", so each root gets one provider per tick
    /// precision.
    /// </summary>
    private readonly ConcurrentDictionary<string, BigTradeDays> _coinBigTrades = new();

    public IReadOnlyList<StrategyDefinition>? Strategies { get; init; }

    /// <summary>Инструменты со статусом минуток и диапазоном дат.</summary>
    public IReadOnlyList<LabInstrument> Instruments()
    {
        var list = new List<LabInstrument>();
        foreach (var (root, name) in Roots)
        {
            // Calling Tape for every root builds each archive on first use, so the first call can
            // be slow.
            var tape = Tape(root);
            var ins = Instrument.ByRoot(root);
            list.Add(new LabInstrument(root, name, tape.Count > 0, tape.Count > 0 ? null : "Минуток пока нет",
                tape.Count > 0 ? TradingCalendar.TradingDate(tape.TimeAt(0)).ToString("yyyy-MM-dd") : null,
                tape.Count > 0 ? TradingCalendar.TradingDate(tape.TimeAt(tape.Count - 1)).ToString("yyyy-MM-dd") : null, ins.TickSize, ins.TickValue, RthWindow.ForRoot(root).Open.ToString("HH:mm")));
        }
        return list.AsReadOnly();
    }

    public MinuteTape Tape(string root) => Load(root).Tape;

    /// <summary>
    /// Монета в лаборатории: доступна, если её минутки сохранены.
    /// </summary>
    public LabInstrument? Coin(string symbol)
    {
        // Coin days are UTC calendar days, while futures dates go through TradingCalendar.
        string Day(long ms) => Data.Crypto.CryptoStore.UtcDay(ms).ToString("yyyy-MM-dd");
        // A null symbol becomes an empty string before the coin checks.
        var sym = (symbol ?? "").Trim().ToUpperInvariant();
        if (!Instrument.IsCoin(sym) || !Data.Crypto.CryptoRunner.Stored(new(dataRoot)).Contains(sym))
            return null;
        var tape = Load(sym).Tape;
        // Safe to index here: the Load call above has run LoadCoin, which fills `_coins`.
        var ins = _coins[sym];
        return new LabInstrument(sym, $"{sym} — бессрочный фьючерс Binance", tape.Count > 0,
            tape.Count > 0 ? null : "Минуток пока нет",
            tape.Count > 0 ? Day(tape.TimeAt(0)) : null,
            tape.Count > 0 ? Day(tape.TimeAt(tape.Count - 1)) : null,
            ins.TickSize, ins.TickValue, "09:30");
    }

    /// <summary>Инструмент монеты известен только после загрузки её минуток.</summary>
    private Instrument InstrumentOf(string root) => Instrument.IsCoin(root) ? (Load(root), _coins[root]).Item2 : Instrument.ByRoot(root);

    /// <summary>Календарь сессии: нет у монеты — торгует, не затухая.</summary>
    private static Engine.Sessions.SessionCalendar CalendarOf(string root) => Instrument.IsCoin(root) ? new(null) : Engine.Sessions.SessionCalendar.ForRoot(root);

    /// <summary>Деньги монеты для сессии: настройки рынка с параметрами счёта; у фьючерса — нет.</summary>
    private Func<LabCoinAccount, LabCoinMoney>? CoinMoneyOf(MinuteTape tape)
    {
        // Futures tapes, and coin tapes without a registered holder, get no money factory.
        if (!tape.Coin || !_coinMoney.TryGetValue(tape, out var holder))
            return null;
        return account =>
        {
            // Get runs on every call, so each session built later picks up recomputed money. It
            // can also throw again from a recorded failure.
            var money = holder.Get();
            // The record `with` keeps the cached money and swaps in settings carrying this
            // account's deposit, leverage and slippage.
            return money with { Settings = CoinMarket.WithAccount(money.Settings, account.Deposit, account.Leverage, account.SlippageRate) };
        };
    }

    /// <summary>Как часто деньги монеты сверяются с файлами на диске; 0 — при каждом запросе.</summary>
        public static long CoinMoneyRecheckMs { get; set; } = 300_000;

    private BigTradeDays BigTradesOf(string root)
    {
        if (!Instrument.IsCoin(root)) return _bigTrades;
        var decimals = 0;
        // Counts the decimal places of the tick, up to 8. A tick of 0.01 goes 0.01 → 0.1 → 1,
        // giving 2; a tick of 0.5 gives 1; a tick of 1 or more gives 0.
        for (var d = _coins[root].TickSize; d < 1 && decimals < 8; d *= 10) decimals++;
        return _coinBigTrades.GetOrAdd($"{root}:{decimals}",
            _ => new(null, (_, day) => CoinBigTrades.Day(new(dataRoot), root, day, decimals)));
    }

    private DateTime MinutesStamp(string symbol)
    {
        var dir = System.IO.Path.Combine(new Data.Crypto.CryptoStore(dataRoot).SymbolDir(symbol), "minutes");
        // Latest write time among the minute files, or DateTime.MinValue when the folder is
        // missing or empty. Load compares this value to decide whether to rebuild.
        return !Directory.Exists(dir) ? DateTime.MinValue : Directory.GetFiles(dir).Select(System.IO.File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
    }

    /// <summary>Минутки монеты: бессрочный ряд на всём охвате сохранённых минуток.</summary>
    private (Engine.Contracts.ContinuousSeries Series, MinuteTape Tape) LoadCoin(string root) =>
        _data.GetOrAdd(root, r => new(() =>
        {
            var store = new Data.Crypto.CryptoStore(dataRoot);
            // A coin with no stored minutes throws here. Load catches this and clears the cached
            // Lazy, so a later call can retry.
            if (store.MinuteSpan(r) is not { } span)
                throw new ArgumentException($"{r}: минуток нет");
            var (from, to) = span;
            var coin = Data.Crypto.CoinData.Load(store, r, from, to, 0);
            // Filled inside the factory, which is why InstrumentOf and Coin call Load first.
            _coins[r] = coin.Instrument;
            var series = Engine.Contracts.ContinuousSeries.Perpetual(r, from, to,
                coin.Days.ToDictionary(d => d.Date, d => new Engine.Contracts.PerpetualDay(d.Bars, d.FromExchange, d.QuietMinutesMs)));
            // Coin tapes get no RTH window.
            var tape = new MinuteTape(series, null);
            // Ties the money holder to this exact tape, so a rebuilt tape gets a fresh holder.
            _coinMoney.AddOrUpdate(tape, new CoinMoneyHolder(store, coin, from, to));
            Settle();
            return (series, tape);
        })).Value;

    private bool Known(string root) => root is not null && (Roots.Any(x => x.Root == root) || Instrument.IsCoin(root) && Data.Crypto.CryptoRunner.Stored(new(dataRoot)).Contains(root));

    /// <summary>Ряд и минутки инструмента; у монеты кеш сбрасывается, когда на диске поменялись её минутки.</summary>
    private (Engine.Contracts.ContinuousSeries Series, MinuteTape Tape) Load(string root)
    {
        if (!Known(root))
            throw new ArgumentException(Instrument.IsCoin(root)
                ? $"{root}: минуток монеты нет — загрузите её во вкладке «Тест»"
                : $"Instrument {root} has no Lab data");
        if (Instrument.IsCoin(root))
        {
            var stamp = MinutesStamp(root);
            // The first call only records the stamp. A later call with a different stamp drops the
            // cached entry, and the LoadCoin below then builds a fresh one.
            if (_coinStamps.TryGetValue(root, out var seen) && seen != stamp)
                _data.TryRemove(root, out _);
            _coinStamps[root] = stamp;
            try
            {
                return LoadCoin(root);
            }
            catch
            {
                // Drops the stored Lazy with its cached exception, so the next call retries the
                // build instead of rethrowing.
                _data.TryRemove(root, out _);
                throw;
            }
        }
        return _data.GetOrAdd(root, r => new(() =>
        {
            var bars = Engine.Contracts.ContractBarSource.Load(new DataStore(dataRoot), r);
            // Futures series run from FirstVerifiedDate to the calendar's last covered date.
            var series = new Engine.Contracts.ContinuousSeries(r, FirstVerifiedDate, Engine.Sessions.SessionCalendar.LastCoveredDate, bars, Engine.Sessions.SessionCalendar.ForRoot(r));
            var tape = new MinuteTape(series, RthWindow.ForRoot(r));
            Settle();
            return (series, tape);
        })).Value;
    }

    /// <summary>После сборки архива — уплотнить кучу больших объектов (кроме серверного GC).</summary>
    private static void Settle()
    {
        if (System.Runtime.GCSettings.IsServerGC) return;
        // Compacts the large object heap on the next full blocking collection only. The mode then
        // resets on its own.
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
    }

    public (Engine.Contracts.ContinuousSeries Bars, MinuteTape Minutes, BigTradeDays BigTrades) History(string root)
    {
        // History serves futures only; coins are rejected before any loading.
        NotACoin(root);
        var (series, tape) = Load(root);
        return (series, tape, _bigTrades);
    }

    private static void NotACoin(string root)
    {
        if (root is not null && Instrument.IsCoin(root))
            throw new ArgumentException($"{root}: разбор сделок, правил и режимов рынка — пока только для CME; Реплей монеты — график и сделки теста");
    }

    public (Guid Id, LabSession Session) Start(string root, DateOnly date)
    {
        var (series, tape) = Load(root);
        if (tape.Count == 0)
            throw new ArgumentException($"No minutes for {root}");
        // A negative index from the lookup is clamped to the first minute below.
        var start = tape.LastAtOrBefore(LabSession.DefaultStartMs(date));
        var s = new LabSession(tape, InstrumentOf(root), series, CalendarOf(root), Math.Max(start, 0), BigTradesOf(root),
            Strategies, CoinMoneyOf(tape));
        var id = Guid.NewGuid();
        // Must come before Save, which finds the session only through `_sessions`.
        Remember(id, s);
        Save(id);
        return (id, s);
    }

    /// <summary>Сессии в памяти: не больше MaxSessions, старые вытесняются первыми.</summary>
    private void Remember(Guid id, LabSession session)
    {
        _sessions[id] = session;
        _order.Enqueue(id);
        // With the limit of 8, adding a ninth session dequeues and drops the oldest id. Dropped
        // sessions remain on disk if a store exists, and Find can restore them.
        while (_sessions.Count > MaxSessions && _order.TryDequeue(out var oldest))
            _sessions.TryRemove(oldest, out _);
    }

    /// <summary>Сессия по id: из памяти, а после перезапуска — с диска.</summary>
    public LabSession? Find(Guid id)
    {
        // Fast path without the lock; the disk read also happens outside the lock.
        if (_sessions.TryGetValue(id, out var live)) return live;
        if (_store?.Load(id) is not { } saved)
            return null;
        lock (_restoreGate)
        {
        // Checked again under the lock, in case another caller restored the same id meanwhile.
        if (_sessions.TryGetValue(id, out live)) return live;
        if (!Known(saved.Root))
            return null;
        var (series, tape) = Load(saved.Root);
        if (tape.Count == 0)
            return null;
        // Built at index 0; Restore then replaces the position and state with the saved ones.
        live = new(tape, InstrumentOf(saved.Root), series, CalendarOf(saved.Root), 0, BigTradesOf(saved.Root),
            Strategies, CoinMoneyOf(tape));
        try
        {
            live.Restore(saved);
        }
        catch (ArgumentException)
        {
            // A saved session that Restore rejects with ArgumentException is reported as not
            // found.
            return null;
        }
        Remember(id, live);
        return live;
        }
    }

    /// <summary>Сохранённые сессии инструмента: живые из памяти, остальные — с диска.</summary>
    public IEnumerable<LabSession> Saved(string root)
    {
        // Saved is an iterator, so this check and everything below run only when enumeration
        // begins.
        NotACoin(root);
        if (_store is null) yield break;
        foreach (var id in _store.Ids())
        {
            if (_sessions.TryGetValue(id, out var live))
            {
                // A session in memory wins over its saved copy, so unsaved changes show up.
                if (live.Root == root) yield return live;
                continue;
            }
            if (_store.Load(id) is not { } saved || saved.Root != root) continue;
            var (series, rootTape) = Load(root);
            // Sessions rebuilt here are not added to memory, and they carry no strategies and no
            // coin money.
            var session = new LabSession(rootTape, Instrument.ByRoot(root), series,
                Engine.Sessions.SessionCalendar.ForRoot(root), 0, _bigTrades, null, null);
            try
            {
                session.Restore(saved);
            }
            catch (ArgumentException)
            {
                continue;
            }
            yield return session;
        }
    }

    public void Save(Guid id)
    {
        if (_store is null || !_sessions.TryGetValue(id, out var session)) return;
        // Locks the session object while it is written.
        lock (session)
        {
            try { _store.Save(id, session); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // File errors are logged and swallowed, so a failed save never fails the request.
                Console.Error.WriteLine($"Lab save {id}: {ex.Message}");
            }
        }
    }

    /// <summary>Деньги монеты: пересчитываются, когда меняются её сделки, марк-цены, фандинг или ставки маржи.</summary>
    private sealed class CoinMoneyHolder(Data.Crypto.CryptoStore store, Data.Crypto.CoinData coin, DateOnly from, DateOnly to)
    {
        private readonly object _gate = new();
        private LabCoinMoney? _money;
        private string? _failed;
        /// <summary>
        /// Starting at half of long.MinValue keeps `now - _checkedAt` from overflowing. That
        /// difference is huge, so the first Get always does a full check.
        /// </summary>
        private long _checkedAt = long.MinValue / 2;

        private static long RecheckMs => CoinMoneyRecheckMs;

        public LabCoinMoney Get()
        {
            lock (_gate)
            {
                var now = Environment.TickCount64;
                // Within the recheck window, returns the cached money or rethrows the cached
                // failure. When RecheckMs is 0, the window never applies.
                if (now - _checkedAt < RecheckMs && (_money is not null || _failed is not null))
                    return _money ?? throw new InvalidDataException(_failed);
                _checkedAt = now;
                var stamp = Stamp();
                // Files unchanged since the last build: reuse the money without recomputing.
                if (_money is not null && _money.Stamp == stamp)
                    return _money;
                try
                {
                    var (settings, _, _, warnings) = CoinMarket.Money(store, coin, from, to, from,
                        new Engine.Contracts.CoinTape(store, coin, 3), CoinMarket.DefaultSlippageRate, null, 10, CoinMarket.DefaultDeposit);
                    _failed = null;
                    return _money = new LabCoinMoney(settings, stamp, warnings);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _money = null;
                    _failed = ex.Message;
                    throw;
                }
            }
        }

        private string Stamp()
        {
            var dir = store.SymbolDir(coin.Symbol);
            // One component each for trades, mark prices, funding and the shared margin brackets.
            var parts = new[]
            {
                System.IO.Path.Combine(dir, "trades"),
                System.IO.Path.Combine(dir, "mark"),
                System.IO.Path.Combine(dir, "funding.csv"),
                System.IO.Path.Combine(store.Root, "margin-brackets"),
            }.Select(p => System.IO.File.Exists(p)
                ? $"{System.IO.File.GetLastWriteTimeUtc(p).Ticks}"
                : Directory.Exists(p)
                    ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)
                        .Aggregate((Count: 0, Latest: 0L), (a, f) => (a.Count + 1, Math.Max(a.Latest, System.IO.File.GetLastWriteTimeUtc(f).Ticks)))
                        .ToString()
                    : "-");
            // Joining the components gives one string that Get compares as a whole.
            return string.Join('|', parts);
        }
    }
}
