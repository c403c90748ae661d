/*
 * Answers the web page's test, optimization, chart, news and strategy-list requests for CME
 * futures roots and for Binance coins. Each run or optimize request goes through IsCrypto: the CME
 * path checks the root and dates, builds the strategy from the shared module registry and reads
 * per-root bars from a lazy cache, while the coin path checks the coin, clips the period to its
 * minute range and reuses a single cached CoinMarket. Single test runs hold _gate for the run
 * itself, so only one goes at a time. An optimization validates its grid, caps it at 5000
 * combinations and hands the work to _jobs, which the page then polls by id. The news list is
 * reloaded only when its file's write time changes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Data.Import;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Crypto;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;
using FuturesTester.Statistics.News;
using FuturesTester.Statistics.Optimization;
using LabHistory = System.Func<string, (FuturesTester.Engine.Contracts.ContinuousSeries History, FuturesTester.Web.Lab.MinuteTape Tape)>;
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;
using Bar = FuturesTester.Data.Storage.Bar;

namespace FuturesTester.Web;

public sealed partial class TestService(string dataRoot, LabHistory? history = null)
{
    /// <summary>
    /// Number of simulations passed to every StrategyTestRunner.Run call, for both CME and coin
    /// runs.
    /// </summary>
    public const int Simulations = 1000;
    /// <summary>
    /// Computed once from Instrument.Site; Root rejects any root not in this list.
    /// </summary>
    public static readonly string[] Roots = [.. Instrument.Site.Select(i => i.Root)];
    /// <summary>
    /// Per-root bar cache. The Lazy that GetOrAdd stores is the only one whose Value is read, so
    /// each root's bars are loaded once even when the first requests arrive together.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<IReadOnlyDictionary<ContractSymbol, Bar[]>>> _bars = new();
    /// <summary>
    /// Created on first use, with its path taken from dataRoot; both runs and optimizations write
    /// through this one instance.
    /// </summary>
    private readonly Lazy<RunRegistry> _registry = new(() => new RunRegistry(RunRegistry.DefaultPath(dataRoot)));

    private readonly string _newsPath = NewsCalendar.DefaultPath(dataRoot);

    // Лента новостей грузится целиком; перечитывать её на каждом отклике нельзя — перечитываем при смене файла.
    private (DateTime Version, IReadOnlyList<NewsEvent> Events) _news;

    /// <summary>
    /// The coin list is built on first use of Coins, from dataRoot.
    /// </summary>
    private readonly Lazy<CryptoCoins> _coins = new(() => new CryptoCoins(dataRoot));
    /// <summary>
    /// Held by Run and RunCoin for the whole test, so CME and coin test runs never overlap.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Returns the cached events unless the file's write time has changed since the last load.
    /// </summary>
    private IReadOnlyList<NewsEvent> News()
    {
        // A missing file gives DateTime.MinValue. On the first call that matches the default
        // _news.Version, so the null Events check is what forces the first load.
        var version = File.Exists(_newsPath) ? File.GetLastWriteTimeUtc(_newsPath) : DateTime.MinValue;
        if (version != _news.Version || _news.Events is null)
            _news = (version, NewsCalendar.Load(_newsPath));
        return _news.Events;
    }

    /// <summary>Новости окна для графика: только известных групп; факт — лишь для тех, что не позже курсора.</summary>
    public object NewsBetween(long fromMs, long toMs, long cursorMs) => new
    {
        events = News()
            .Where(e => e.TimeMs >= fromMs && e.TimeMs <= toMs && NewsGroups.Of(e.Title) is not null)
            .Select(e => new
            {
                timeMs = e.TimeMs,
                title = e.Title,
                group = NewsGroups.Of(e.Title)!.Key,
                actual = e.TimeMs <= cursorMs ? e.Actual : null,
                forecast = e.Forecast,
                previous = e.Previous,
                unit = e.Unit
            })
            .ToArray()
    };

    /// <summary>Свой счётчик прогонов (движок не трогаем): весь журнал — на одной машине.</summary>
    internal RunRegistry Registry => _registry.Value;

    /// <summary>Монеты создаются при первом обращении.</summary>
    public CryptoCoins Coins => _coins.Value;

    /// <summary>
    /// Exposes the primary-constructor parameter to other parts of the class.
    /// </summary>
    internal string DataRoot => dataRoot;

    /// <summary>Сколько ядер брать прогону — «сейчас как обычно», иначе запрошенное: не больше машины и не меньше одного.</summary>
    public static int Cores(int? requested, int available, int? performance = null) =>
        Math.Clamp(requested ?? Recommended(performance, available), 1, Math.Max(1, available));

    /// <summary>«Как обычно»: производительные ядра, если они известны, иначе всё, кроме одного.</summary>
    public static int Recommended(int? performance, int available) =>
        Math.Clamp(performance is > 0 ? performance.Value : available - 1, 1, Math.Max(1, available - 1));

    /// <summary>Производительных ядер на Mac — по sysctl; на других системах неизвестно.</summary>
    public static int? PerformanceCores()
    {
        // Off macOS the result is null, so Recommended falls back to all cores but one. With 10
        // cores, Recommended(null, 10) = 9 and Cores(null, 10) = 9. A request of 16 clamps to 10
        // and a request of 0 to 1.
        if (!OperatingSystem.IsMacOS()) return null;
        // Any failure to start or read sysctl (missing binary, denied launch) ends in the catch
        // and gives null.
        try
        {
            // Starts sysctl directly, without a shell, and redirects stdout so the count can be
            // read back.
            using var sysctl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/sbin/sysctl", "-n hw.perflevel0.physicalcpu") { RedirectStandardOutput = true, UseShellExecute = false });
            if (sysctl is null) return null;
            var output = sysctl.StandardOutput.ReadToEnd();
            // ReadToEnd has already consumed the output. The wait is capped at 2 seconds so a hung
            // process cannot block the caller.
            sysctl.WaitForExit(2000);
            // Blank, non-numeric or zero output gives null, and Recommended then uses available −
            // 1.
            return int.TryParse(output.Trim(), out var cores) && cores > 0 ? cores : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Конструктор стратегии из настроек страницы. Их же получает оптимизация: одинаковые имена — одинаковые прогоны.</summary>
    internal StrategyDefinition Build(string strategy, IReadOnlyDictionary<string, string> s, string? root = null) =>
        Modules.Get(strategy).Build(s, Root(root), null);

    /// <summary>Один реестр стратегий: страница, проверка и оптимизация берут его здесь.</summary>
    public StrategyModules Modules
    {
        // Built on first read and not locked. Modules.Get, Build, Strategies and Describe all read
        // this one registry.
        get
        {
            if (_modules is null)
            {
                // Passes the News method itself, so standard modules read the current news list
                // and pick up file changes.
                var standard = StrategyModules.Standard(News);
                // The Volume Profile robot goes in second place, after the first standard module,
                // and only when a Replay history was given.
                _modules = new StrategyModules([
                    standard[0],
                    .. (history is null ? Array.Empty<StrategyModule>() : new[] { VpRobots.Module(VolumeProfile) }),
                    .. standard.Skip(1)
                ]);
            }
            return _modules;
        }
    }

    /// <summary>Идёт ли сейчас проверка или очередь — ядра делить поровну, без перебора.</summary>
    public Func<bool>? ResearchRuns { get; set; }

    /// <summary>Запустить перебор; результат отдаёт /api/optimize?id=. Общий лимит — только не вместе с проверкой и очередью.</summary>
    public object OptimizeStart(TestOptimizeRequest request)
    {
        // A null ResearchRuns means no check. When it reports true, the optimization is refused
        // instead of sharing cores.
        if (ResearchRuns?.Invoke() == true)
            throw new InvalidOperationException("Идёт проверка («Проверка» или очередь) — оптимизация отняла бы у неё ядра. Дождитесь её или остановите.");
        // Coin optimizations branch off before any CME-only checks.
        if (IsCrypto(request.Market)) return OptimizeCoin(request);
        // stop_buffer_pct is refused both as a fixed setting and as a varied one.
        RefuseCoinSettings(request.Settings);
        RefuseCoinSettings(request.Vary);
        // A null root becomes MNQ inside Root.
        var root = Root(request.Root);
        var (from, to) = Period(request.From, request.To);
        // A private copy, or an empty one when Settings is null. The grid parser and every
        // combination build start from it.
        var baseSettings = request.Settings is not null ? new Dictionary<string, string>(request.Settings) : new Dictionary<string, string>();
        // Varied settings with blank values are dropped. Each remaining entry is parsed against
        // the base settings into a key and its list of values.
        var varied = (request.Vary ?? new Dictionary<string, string>())
            .Where(v => !string.IsNullOrWhiteSpace(v.Value))
            .Select(v => OptimizationGrid.Parse(v.Key, v.Value, baseSettings))
            .ToArray();
        if (varied.Length == 0)
            throw new ArgumentException("Задайте хотя бы одну настройку «от / до / шаг» или список");
        // The number of combinations is the product of the list sizes. For example, lists of 10,
        // 20 and 30 values give 6000, which is rejected below. checked makes an overflow throw
        // instead of wrapping to a small number.
        var total = varied.Aggregate(1, (n, r) => checked(n * r.Values.Count));
        if (total > 5000)
            throw new ArgumentException($"{total} сочетаний — больше 5000; сократите диапазоны или шаги");
        // Only modules flagged Optimizable pass. A non-null NotReady message is thrown as the
        // error.
        var module = Modules.Get(request.Strategy);
        if (!module.Optimizable)
            throw new ArgumentException("Оптимизировать можно стратегии-конструкторы: ловушки боксов и новости");
        if (module.NotReady?.Invoke() is { } broken) throw new ArgumentException(broken);
        // The built strategy is discarded. The call only makes bad base settings fail here rather
        // than inside the job.
        Build(request.Strategy, baseSettings, root); // та же проверка настроек, что у обычного прогона
        // Bars are loaded, or taken from the cache, on the request thread before the job starts.
        var bars = Bars(root);
        var account = AccountProfile.FromRequest(request.Account);
        // Each combination gets its own strategy and its own RunSettings, because slippage ticks
        // come from that combination's settings.
        var setup = new OptimizationSetup(
            request.Strategy, bars, baseSettings, varied,
            s => Build(request.Strategy, s, root),
            s =>
            {
                // The same tick count fills both slippage arguments of RunSettings.
                var slippageTicks = module.SlippageTicks(s);
                return new RunSettings(root, Instrument.ByRoot(root), 0.50m, slippageTicks, slippageTicks,
                    request.StrictDll ? DailyLossMode.Strict : DailyLossMode.Research, account);
            }, from, to, request.Forward, _registry.Value, CodeVersion: "web", MinTrades: Math.Max(1, request.MinTrades),
            Parallelism: Cores(request.Cores, Environment.ProcessorCount, PerformanceCores()));
        // The job is sized by total for progress reporting. Its result is converted with the "cme"
        // tag.
        var id = _jobs.Start(total, (cancel, progress) => OptimizationDto(Optimizer.Run(setup, cancel, progress), "cme"));
        // The page polls OptimizeStatus with this id.
        return new { id, total };
    }

    /// <summary>Перебор монеты: тот же хвост, что у CME — здесь минутки монеты, запись mode="crypto".</summary>
    private object OptimizeCoin(TestOptimizeRequest request)
    {
        // CoinStrategy checks that the coin is listed, supported and loaded, and maps the settings
        // to the coin.
        var (module, baseSettings, coin) = CoinStrategy(request.Strategy, request.Root, request.Settings);
        if (!module.Optimizable)
            throw new ArgumentException("Оптимизировать можно стратегии-конструкторы: ловушки боксов");
        // The period is clipped to the coin's minute range rather than to the CME calendar.
        var (from, to) = CoinPeriod(coin, request.From, request.To);
        var varied = (request.Vary ?? new Dictionary<string, string>())
            .Where(v => !string.IsNullOrWhiteSpace(v.Value))
            .Select(v => OptimizationGrid.Parse(v.Key, v.Value, baseSettings))
            .ToArray();
        if (varied.Length == 0)
            throw new ArgumentException("Задайте хотя бы одну настройку «от / до / шаг» или список");
        // The coin is fixed per optimization, so varying "asset" is refused.
        if (varied.Any(r => r.Key == "asset"))
            throw new ArgumentException("Монета — не настройка оптимизации");
        if (varied.Any(r => r.Key == "stop_buffer_ticks"))
            // Монета стопит по цене (stop_buffer_pct) и тиков не знает.
            throw new ArgumentException("Запас стопа монеты — в % цены (stop_buffer_pct); запас в тиках на монете не действует");
        var total = varied.Aggregate(1, (n, r) => checked(n * r.Values.Count));
        if (total > 5000)
            throw new ArgumentException($"{total} сочетаний — больше 5000; сократите диапазоны или шаги");
        // The built strategy is discarded. The call only makes bad base settings fail here rather
        // than inside the job.
        module.Build(baseSettings, coin.Symbol, null); // та же проверка настроек, что у обычного прогона
        // One market is loaded before the job and shared by every combination. Its settings ignore
        // the combination, so slippage here does not depend on strategy settings.
        var market = Market(coin, from, to, request.Deposit, request.Leverage, request.Slippage);
        // The bar dictionary stays empty. Coin data reaches the optimizer through Series, set in
        // the initializer.
        var setup = new OptimizationSetup(
            request.Strategy, new Dictionary<ContractSymbol, Bar[]>(), baseSettings, varied,
            s => module.Build(s, coin.Symbol, null),
            _ => market.Settings, from, to, request.Forward, _registry.Value, CodeVersion: "web",
            MinTrades: Math.Max(1, request.MinTrades), Parallelism: Cores(request.Cores, Environment.ProcessorCount, PerformanceCores())) { Series = market.Series };
        // Same job flow as CME; the result carries the "crypto" tag.
        var id = _jobs.Start(total, (cancel, progress) => OptimizationDto(Optimizer.Run(setup, cancel, progress), "crypto"));
        return new { id, total };
    }

    /// <summary>Состояние перебора и, когда готов, результат — той же формы, что у проверки.</summary>
    public object? OptimizeStatus(string id) => _jobs.Get(id) is { } job
        ? new { id = job.Id, state = job.State, done = job.Done, total = job.Total, result = job.Result, error = job.Error }
        : null;

    /// <summary>
    /// Returns whatever _jobs.Stop reports for this id.
    /// </summary>
    public bool OptimizeStop(string id) => _jobs.Stop(id);

    /// <summary>Есть ли запущенный перебор.</summary>
    public bool Optimizing => _jobs.AnyRunning;
    /// <summary>
    /// Holds every optimization job; OptimizeStatus, OptimizeStop and Optimizing all read it.
    /// </summary>
    private readonly OptimizationJobs _jobs = new();
    /// <summary>
    /// Filled on the first read of Modules.
    /// </summary>
    private StrategyModules? _modules;

    // Признаки рынка по минуткам «Реплея» — по одному набору на инструмент.
    private readonly ConcurrentDictionary<string, MarketFeatures> _features = new();

    /// <summary>
    /// Reads through the per-root Lazy cache. ContractBarSource.Load runs once per root for the
    /// life of the service.
    /// </summary>
    internal IReadOnlyDictionary<ContractSymbol, Bar[]> Bars(string root) =>
        _bars.GetOrAdd(root, r => new Lazy<IReadOnlyDictionary<ContractSymbol, Bar[]>>(() => ContractBarSource.Load(new DataStore(dataRoot), r))).Value;

    internal static string Root(string? root)
    {
        // A null root is checked as MNQ. The error lists the allowed roots joined with " или ".
        if (!Roots.Contains(root ?? "MNQ")) throw new ArgumentException("Инструмент «" + root + "»: " + string.Join(" или ", Roots));
        return root ?? "MNQ";
    }

    /// <summary>
    /// Startup payload for the page. coreDefault uses the same Cores rule as the runs, fees are
    /// converted from fractions to percent, and slippagePercent matches the default in Market.
    /// </summary>
    public object Strategies() => new
    {
        coins = new
        {
            supported = Coins.SupportedCountOrNone(),
            modules = Modules.All.Where(m => m.Crypto).Select(m => new { name = m.Name, defaults = m.CryptoDefaults }),
            deposit = CoinMarket.DefaultDeposit,
            leverage = 10,
            slippagePercent = 0.0100m,
            feesPercent = new
            {
                maker = PercentFees.BinanceRegular.Maker * 100m,
                taker = PercentFees.BinanceRegular.Taker * 100m
            }
        },
        modules = Modules.All.Select(m => new
        {
            name = m.Name, title = m.Title, shortName = m.Short, line = m.Line,
            description = m.Description, defaults = m.Defaults,
            configurable = m.Configurable, robot = m.Robot, optimizable = m.Optimizable, discoverable = m.Discoverable,
            inLibrary = m.InLibrary
        }),
        newsGroups = NewsGroups.All.Select(g => new { key = g.Key, name = g.Name, onByDefault = g.OnByDefault }),
        loadedEvents = News().Count,
        roots = Roots,
        cores = Environment.ProcessorCount,
        coreDefault = Cores(null, Environment.ProcessorCount, PerformanceCores()),
        performanceCores = PerformanceCores(),
        firstDate = "2020-01-02",
        lastDate = SessionCalendar.LastCoveredDate.ToString("yyyy-MM-dd")
    };

    /// <summary>
    /// Falls back to BoxTrap when no settings are given or they have no "strategy" entry.
    /// </summary>
    public object Describe(Dictionary<string, string>? settings) =>
        new { lines = Modules.Get(settings?.GetValueOrDefault("strategy") ?? "BoxTrap").Describe(settings) };

    /// <summary>Построитель Volume Profile-робота: минутки подключаются тут, у «Реплея» их нет.</summary>
    internal StrategyDefinition VolumeProfile(string root, IReadOnlyDictionary<string, string> settings)
    {
        // Modules registers this builder only when history is present, so this throw is reached
        // only by direct calls.
        if (history is null) throw new ArgumentException("Volume profile в тесте недоступен: нет истории «Реплея»");
        // Only the tape of the history tuple is used.
        var tape = history(root).Tape;
        // Market features are built once per root from the first tape seen, then reused.
        return VpRobots.Strategy(settings, tape, _features.GetOrAdd(root, _ => new MarketFeatures(tape, null)));
    }

    public object Run(TestRunRequest request)
    {
        // Coin runs branch off before the CME root check.
        if (IsCrypto(request.Market)) return RunCoin(request);
        RefuseCoinSettings(request.Settings);
        var root = Root(request.Root);
        var module = Modules.Get(request.Strategy);
        // A non-null NotReady message is thrown as the error.
        if (module.NotReady?.Invoke() is { } broken) throw new ArgumentException(broken);
        // Null settings become an empty dictionary.
        var settings = request.Settings ?? [];
        // Collects trap and news entries that the strategy writes during the run. TestDto reads
        // them afterwards.
        var logs = new StrategyLogs();
        // Building before the dates are parsed means bad settings are reported ahead of bad dates.
        var definition = module.Build(settings, root, logs);
        // Only the end date is clamped to the calendar's coverage.
        var (from, to) = Period(request.From, request.To);
        // The same tick count fills both slippage arguments of RunSettings.
        var slippageTicks = module.SlippageTicks(settings);
        var runSettings = new RunSettings(
            root,
            Instrument.ByRoot(root),
            0.50m,
            slippageTicks,
            slippageTicks,
            request.StrictDll ? DailyLossMode.Strict : DailyLossMode.Research,
            AccountProfile.FromRequest(request.Account));
        // The lock covers the run, the series rebuild and the DTO conversion.
        lock (_gate)
        {
            // Drops anything already in the trap log, including entries added during Build, so the
            // result carries only what the run itself recorded.
            logs.Traps.Clear();
            // Bars come from the per-root cache, so repeated runs on a root reuse one load.
            var result = StrategyTestRunner.Run(Bars(root), definition, from, to, request.Forward, runSettings, _registry.Value, Simulations, codeVersion: "web", includeFinal: request.Final);
            // The series is rebuilt over the same period only to read each day's accumulated roll
            // adjustment.
            var series = new ContinuousSeries(root, from, to, Bars(root), SessionCalendar.ForRoot(root));
            var adjustments = series.Days.ToDictionary(d => d.Date, d => d.AccumulatedAdjustmentTicks);
            // A date missing from the map gets an adjustment of 0 through GetValueOrDefault.
            return TestDto.From(result, logs.Traps, date => adjustments.GetValueOrDefault(date), logs.News);
        }
    }

    // ---------- монеты: данные Binance вместо бэкфиллинга ----------

    /// <summary>Монета идёт по тем же маршрутам /api/test и /api/optimize — разделитель в «market».</summary>
    internal static bool IsCrypto(string market) => market switch
    {
        "" or null or "cme" => false,
        "crypto" => true,
        _ => throw new ArgumentException("Рынок «" + market + "»: cme или crypto")
    };

    /// <summary>Запас стопа CME — в тиках, монеты — в процентах цены; настройку монеты на CME не принимаем.</summary>
    private static void RefuseCoinSettings(IReadOnlyDictionary<string, string>? settings)
    {
        // Only a non-blank value is refused; an empty or whitespace value passes.
        if (settings?.TryGetValue("stop_buffer_pct", out var percent) == true && !string.IsNullOrWhiteSpace(percent))
            throw new ArgumentException("Запас стопа в % цены — настройка монеты; у CME запас — в тиках");
    }

    /// <summary>Модуль стратегии, его настройки под монету и сама монета.</summary>
    internal (StrategyModule Module, Dictionary<string, string> Settings, CoinStatus Coin) CoinStrategy(string strategy, string symbol, IReadOnlyDictionary<string, string>? given)
    {
        // Get resolves the module before any coin check runs.
        var module = Modules.Get(strategy);
        // The result is discarded. The call runs before CoinOf, so anything it raises comes ahead
        // of the coin checks.
        if (module.CryptoDefaults is null) module.ForCoin(given, null); // подсказка «только для монет» услышит и пустой разбор
        var coin = CoinOf(symbol);
        // The module maps the given settings to this coin's asset.
        return (module, module.ForCoin(given, coin.Asset), coin);
    }

    /// <summary>Монета, например «BTCUSDT»: должна быть в списке, поддержана и загружена.</summary>
    internal CoinStatus CoinOf(string symbol)
    {
        // Input is trimmed and upper-cased, so " btcusdt " becomes BTCUSDT. Null becomes empty and
        // is rejected below.
        var name = (symbol ?? "").Trim().ToUpperInvariant();
        if (name.Length == 0) throw new ArgumentException("Выберите монету");
        // The checks run in this order: listed, supported, loaded, not queued. The first one that
        // fails is the one reported.
        var coin = Coins.Get(name) ?? throw new ArgumentException("Монеты «" + name + "» нет в списке Binance");
        if (!coin.Supported) throw new ArgumentException(name + ": " + (coin.Note ?? "не берём"));
        if (!coin.Loaded) throw new ArgumentException(name + " не загружена — нажмите «Загрузить»");
        if (coin.Queued) throw new ArgumentException(name + " ещё загружается — тест, когда загрузка закончится");
        return coin;
    }

    /// <summary>Период монеты, прижатый к диапазону её минуток.</summary>
    public static (DateOnly From, DateOnly To) CoinPeriod(CoinStatus coin, string fromText, string toText)
    {
        // Only the exact yyyy-MM-dd form is accepted.
        if (!DateOnly.TryParseExact(fromText, "yyyy-MM-dd", null, DateTimeStyles.None, out var from)
            || !DateOnly.TryParseExact(toText, "yyyy-MM-dd", null, DateTimeStyles.None, out var to))
            throw new ArgumentException("Dates must be YYYY-MM-DD");
        // The end is pulled back to the last day that has minutes.
        if (coin.MinutesTo is { } minutesTo)
        {
            var edge = DateOnly.ParseExact(minutesTo, "yyyy-MM-dd");
            if (to > edge) to = edge;
        }
        // The start is pushed forward to the first day that has minutes.
        if (coin.MinutesFrom is { } minutesFrom)
        {
            var edge = DateOnly.ParseExact(minutesFrom, "yyyy-MM-dd");
            if (from < edge) from = edge;
        }
        // A request entirely after the data ends has its end pulled back below its start, so it
        // throws here.
        if (to < from) throw new ArgumentException($"{coin.Symbol}: минутки есть с {coin.MinutesFrom} по {coin.MinutesTo} — период вне их");
        return (from, to);
    }

    /// <summary>
    /// Guards the single cached market against concurrent loads.
    /// </summary>
    private readonly object _marketGate = new();
    /// <summary>
    /// Holds one entry only; a request with a different key replaces it.
    /// </summary>
    private (string Key, CoinMarket Value)? _market;

    private CoinMarket Market(CoinStatus coin, DateOnly from, DateOnly to, decimal? deposit, int? leverage, decimal? slippagePercent)
    {
        // Defaults are used when the request leaves a value out.
        var depositAmount = deposit ?? CoinMarket.DefaultDeposit;
        // The request gives slippage in percent; the fraction is percent / 100, so the default
        // 0.0100% becomes 0.0001.
        var slippage = (slippagePercent ?? 0.0100m) / 100m;
        var effectiveLeverage = leverage ?? 10;
        // Any change to symbol, period, deposit, leverage, slippage, last minute day or trade-day
        // count misses the cache.
        var key = string.Join('|', coin.Symbol, from, to, depositAmount, effectiveLeverage, slippage,
            coin.MinutesTo, coin.TradeDays); // докачка расширяет диапазон — прежний ряд устарел
        lock (_marketGate)
        {
            // Same key: the already loaded market is returned without touching disk.
            if (_market is { } hit && hit.Key == key) return hit.Value;
            // Cleared before loading, so if Load throws, no old entry stays under the previous
            // key.
            _market = null;
            var value = CoinMarket.Load(dataRoot, coin.Symbol, from, to, withTape: true, slippage, leverage: effectiveLeverage, deposit: depositAmount);
            _market = (key, value);
            return value;
        }
    }

    /// <summary>
    /// The coin counterpart of Run, returning the same DTO shape with the coin attached.
    /// </summary>
    private object RunCoin(TestRunRequest request)
    {
        // Settings mapping, strategy build and period clipping all happen before the lock.
        var (module, baseSettings, coin) = CoinStrategy(request.Strategy, request.Root, request.Settings);
        var logs = new StrategyLogs();
        var definition = module.Build(baseSettings, coin.Symbol, logs);
        var (from, to) = CoinPeriod(coin, request.From, request.To);
        lock (_gate)
        {
            // Taken inside _gate and then _marketGate; the lock order is always _gate first here.
            var market = Market(coin, from, to, request.Deposit, request.Leverage, request.Slippage);
            // Drops anything already in the trap log, including entries added during Build.
            logs.Traps.Clear();
            var result = StrategyTestRunner.Run(market.Series, definition, from, to, request.Forward, market.Settings, _registry.Value, Simulations, codeVersion: "web", includeFinal: request.Final);
            // The coin result passes no roll-adjustment function, unlike the CME path.
            return TestDto.From(result, logs.Traps, coin: new CoinRun(market, coin));
        }
    }

    /// <summary>Свечи для картинки: окно до пяти суток, таймфрейм 1, 5, 15 или 60 минут.</summary>
    public object Chart(TestChartRequest request)
    {
        // Only these four timeframes are accepted.
        if (request.Tf is not (1 or 5 or 15 or 60)) throw new ArgumentException("Таймфрейм картинки: 1, 5, 15 или 60 минут");
        // The window must be positive and at most 5 × 86,400,000 = 432,000,000 ms.
        if (request.ToMs <= request.FromMs || request.ToMs - request.FromMs > (long)TimeSpan.FromDays(5).TotalMilliseconds)
            throw new ArgumentException("Окно картинки — до пяти суток");
        // The market is checked before the root, because coin symbols are not in Roots.
        if (IsCrypto(request.Market))
        {
            // Монета: свечи из её минуток.
            var coin = CoinOf(request.Root);
            // The millisecond bounds are turned into UTC days, the unit in which coin minutes are
            // stored.
            var fromDay = CryptoStore.UtcDay(request.FromMs);
            var toDay = CryptoStore.UtcDay(request.ToMs);
            // PriceDecimals defaults to 0 when the request leaves it out.
            var data = CoinData.Load(Coins.Store, coin.Symbol, fromDay, toDay, request.PriceDecimals ?? 0);
            // Each loaded day becomes a perpetual day of the series, keyed by date.
            var series = ContinuousSeries.Perpetual(coin.Symbol, fromDay, toDay,
                data.Days.ToDictionary(d => d.Date, d => new PerpetualDay(d.Bars, d.FromExchange, d.QuietMinutesMs)));
            var coinCandles = TestChart.Candles(series, request.FromMs, request.ToMs, request.Tf, request.TradeMs);
            // Each candle is sent as a [time, open, high, low, close] array.
            return new { candles = coinCandles.Select(c => new[] { c.TimeMs, c.Open, c.High, c.Low, c.Close }) };
        }
        var root = Root(request.Root);
        // CME bounds map to trading dates, which may differ from calendar dates.
        var from = TradingCalendar.TradingDate(request.FromMs);
        var to = TradingCalendar.TradingDate(request.ToMs);
        // The end is clamped to the last covered date, as Period does for runs.
        if (to > SessionCalendar.LastCoveredDate) to = SessionCalendar.LastCoveredDate;
        var cmeSeries = new ContinuousSeries(root, from, to, Bars(root), SessionCalendar.ForRoot(root));
        var candles = TestChart.Candles(cmeSeries, request.FromMs, request.ToMs, request.Tf, request.TradeMs);
        // Same [time, open, high, low, close] array shape as the coin branch.
        return new { candles = candles.Select(c => new[] { c.TimeMs, c.Open, c.High, c.Low, c.Close }) };
    }

    /// <summary>
    /// Both texts must be exact yyyy-MM-dd.
    /// </summary>
    internal static (DateOnly From, DateOnly To) Period(string fromText, string toText)
    {
        if (!DateOnly.TryParseExact(fromText, "yyyy-MM-dd", null, DateTimeStyles.None, out var from)
            || !DateOnly.TryParseExact(toText, "yyyy-MM-dd", null, DateTimeStyles.None, out var to))
            throw new ArgumentException("Dates must be YYYY-MM-DD");
        // Only the end is clamped to the last covered date; the start is returned as parsed.
        if (to > SessionCalendar.LastCoveredDate) to = SessionCalendar.LastCoveredDate;
        return (from, to);
    }
}
