using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web;

/// Котировки монет Binance (USDT-M) для страницы: поиск, что лежит на диске, очередь
/// загрузки и служба, которая эту очередь разбирает.
public sealed class CryptoCoins
{
  /// Сколько монеток на каждой полке пустого поиска.
  public const int TopShown = 30;

  /// Байт котировок на минуту истории и секунд загрузки на минуту истории — для оценки.
  public const double BytesPerMinute = 30d;
  public const double SecondsPerMinute = 0.0002;

  /// Минут загрузки ленты сделок на мегабайт.
  public const double TapeMinPerMb = 0.05;

  public const double AllBudgetGb = 40d;

  /// Раньше этой даты архив котировок не берётся.
  public static readonly DateTime ArchiveStart = new(2019, 12, 31, 0, 0, 0, DateTimeKind.Utc);

  [DllImport("libc", EntryPoint = "getuid")]
  private static extern uint getuid();

  public CryptoCoins(string dataRoot)
  {
    _dataRoot = dataRoot;
    _store = new CryptoStore(_dataRoot);
    var label = Environment.GetEnvironmentVariable("FUTURES_TESTER_CRYPTO_SERVICE");
    ServiceLabel = label is { Length: > 0 } && label != "none" ? label : null;
  }

  private string _dataRoot;
  private readonly CryptoStore _store;
  public CryptoStore Store => _store;

  /// Кеш списка монет по времени записи файла — иначе каждый опрос страницы читал бы его заново.
  private readonly object _gate = new();
  private (DateTime Utc, CoinRegistry Registry) _registry;

  public CoinRegistry Registry()
  {
    var reg = CoinRegistry.PathIn(Store);
    var utc = File.Exists(reg) ? File.GetLastWriteTimeUtc(reg) : DateTime.MinValue;
    lock (_gate)
    {
      // The cache is keyed only by the file's write time, so a rewrite within the same timestamp
      // tick is not picked up. MinValue stands for "no file", which caches a null registry.
      if (utc != _registry.Utc)
        _registry = (utc, utc == DateTime.MinValue ? null : CoinRegistry.Load(reg));
      return _registry.Registry;
    }
  }

  /// Сколько монет поддерживается; `0` — списка ещё нет.
  public int SupportedCount =>
    Registry() is { } r ? r.Coins.Count(c => c.Supported) : 0;

  /// То же, но битый или недочитанный файл списка даёт `0`, а не общий сбой.
  public int SupportedCountOrNone()
  {
    try { return SupportedCount; }
    catch (Exception e) when (e is JsonException or IOException or InvalidDataException) { return 0; }
  }

  /// Базовый актив тикера: `BTCUSDT` → `BTC`.
  public static string AssetOf(string symbol) =>
    symbol.EndsWith("USDT", StringComparison.Ordinal) && symbol.Length > 4
      ? symbol[..^4] : symbol;

  /// Поиск для формы добавления: пустой запрос — две полки по обороту (скачанные и ещё не
  /// скачанные торгуемые), иначе совпадения по тикеру.
  public object Search(string q, int limit = 12)
  {
    var text = (q ?? "").Trim().ToUpperInvariant();
    var r = Registry();
    var v = View();
    if (r is null) return new { all = 0, shown = Array.Empty<CoinStatus>(), offered = RegistryMissing() };
    List<CoinEntry> found;
    if (text.Length == 0)
    {
      // Полки раздельно: скачанные по обороту и торгуемые, которых на диске ещё нет.
      found = r.Coins.Where(c => v.Stored.Contains(c.Symbol)).OrderByDescending(c => v.Turnover.TryGetValue(c.Symbol, out var t) ? t : -1.0)
        .ThenBy(c => c.Symbol, StringComparer.Ordinal).Take(TopShown)
        .Concat(r.Coins.Where(c => !v.Stored.Contains(c.Symbol) && c.Supported && c.State == CoinState.Trading).OrderByDescending(c => v.Turnover.TryGetValue(c.Symbol, out var t) ? t : -1.0)
          .ThenBy(c => c.Symbol, StringComparer.Ordinal).Take(TopShown))
        .ToList();
    }
    else
    {
      found = r.Coins.Select(c => (c, rank:
            c.Symbol == text || c.Symbol == text + "USDT" ? 0
            : c.Symbol.StartsWith(text, StringComparison.Ordinal) ? 1
            : c.Symbol.Contains(text, StringComparison.Ordinal) ? 2 : 9))
        .Where(x => x.rank < 9)
        .OrderBy(x => x.c.Supported ? 0 : 1).ThenBy(x => x.rank)
        .ThenBy(x => v.Stored.Contains(x.c.Symbol) ? 0 : 1)
        .ThenByDescending(x => v.Turnover.TryGetValue(x.c.Symbol, out var t) ? t : -1.0).ThenBy(x => x.c.Symbol.Length).ThenBy(x => x.c.Symbol, StringComparer.Ordinal)
        .Select(x => x.c).Take(Math.Clamp(limit, 1, 50)).ToList();
    }
    return new
    {
      all = SupportedCount,
      listed = r.Coins.Count(c => c.Supported && c.State == CoinState.Trading),
      turnoverUtc = v.TurnoverUtc, stored = v.Stored.Count,
      shown = found.Select(c => Status(c, v)).ToArray(),
    };
  }

  public CoinStatus Get(string symbol) => Registry()?.Find(symbol.Trim().ToUpperInvariant()) is { } c ? Status(c, View()) : null;

  /// Монетки на диске — папка с `minutes` и `manifest.json`; разбор манифеста кэшируется по
  /// времени его записи, а имя в нём должно совпадать с папкой.
  private readonly ConcurrentDictionary<string, (DateTime Utc, string Symbol, bool KeptUp, List<DateOnly> Trades)> _manifests = new();

  private HashSet<string> StoredNow()
  {
    var set = new HashSet<string>(StringComparer.Ordinal);
    if (!Directory.Exists(Store.Root)) return set;
    foreach (var dir in Directory.GetDirectories(Store.Root))
    {
      var man = Path.Combine(dir, "manifest.json");
      if (!Directory.Exists(Path.Combine(dir, "minutes")) || !File.Exists(man)) continue;
      var utc = File.GetLastWriteTimeUtc(man);
      // The parse is redone only when the manifest's write time changes; a broken manifest is
      // cached as a null symbol until it is rewritten.
      if (!_manifests.TryGetValue(dir, out var hit) || hit.Utc != utc)
      {
        try
        {
          var m = JsonSerializer.Deserialize<SymbolManifest>(AtomicFile.ReadAllText(man));
          // A manifest whose symbol does not map back to its own folder is cached with a null
          // symbol, so that folder never counts as stored.
          var sym = m?.Symbol is { Length: > 0 } s && CryptoStore.FolderOf(s) == Path.GetFileName(dir) ? s : null;
          hit = (utc, sym, m?.TradesKeptUp ?? false, sym is null ? [] : Store.TradeDays(sym));
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
          hit = (utc, null, false, []);
        }
        _manifests[dir] = hit;
      }
      if (hit.Symbol is not null) set.Add(hit.Symbol);
    }
    return set;
  }

  /// <summary>
  /// This reads only what StoredNow cached, so it must run after a View() call in the same request;
  /// a folder not yet scanned reads as not kept up with no trade days.
  /// </summary>
  private (bool KeptUp, List<DateOnly> Trades) Kept(string symbol) =>
    _manifests.TryGetValue(Store.SymbolDir(symbol), out var m) ? (m.KeptUp, m.Trades) : (false, []);

  /// Всё, из чего собирается экран, снято разом.
  private Snapshot View()
  {
    var stored = StoredNow();
    List<CryptoJob> queue;
    try { queue = new CryptoQueue(Store).Read(); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { queue = []; }
    var (turnUtc, turn) = CoinTurnover.Load(Store);
    var run = new CryptoRunStatus(Store).Read();
    // Задача могла умереть, не записав результата (убили процесс): через полчаса после
    // последнего следа она не идёт.
    if (run is not null && run.Current is not null && (DateTime.UtcNow - run.UpdatedUtc).TotalMinutes > 30)
      run = run with { Current = null, Symbol = null };
    return new Snapshot(stored, queue, turn, turnUtc, run);
  }

  private sealed record Snapshot(
    HashSet<string> Stored, List<CryptoJob> Queue, Dictionary<string, double> Turnover, DateTime? TurnoverUtc,
    CryptoRunStatus.State Run = null);

  private CoinStatus Status(CoinEntry c, Snapshot view)
  {
    var downloaded = view.Stored.Contains(c.Symbol);
    var (first, last) = downloaded ? MinutesSpan(c.Symbol) : ((string)null, (string)null);
    var (keptUp, trades) = downloaded ? Kept(c.Symbol) : (false, new List<DateOnly>());
    var job = view.Queue.FirstOrDefault(j => j.Symbol == c.Symbol && !j.Trades);
    var queued = job is not null;
    var state = !c.Supported ? "unsupported" : queued ? "queued" : downloaded ? "loaded" : "absent";
    // Почему скачивать нечего: не поддержана, ещё не торгуется или минуток нет в архиве.
    var note = !c.Supported ? c.Note
      : c.State == CoinState.NotYetTrading ? "ещё не торгуется — минуток в архиве нет"
      : !c.InMonthly && !c.InDaily ? "в архиве Binance нет её минуток" : null;
    var (mb, sec) = !downloaded || queued ? Estimate(c) : (null, null);
    var (diskMb, laneMb) = downloaded ? Sizes(c.Symbol) : (null, null);
    var (percent, part, at, eta, goingMb, ahead) = queued ? Going(c.Symbol, view, mb, sec) : (null, null, null, null, null, null);
    // Диапазон дней ленты, стоящей в очереди.
    var tape = view.Queue.Where(j => j.Symbol == c.Symbol && j.Trades).ToList();
    return new CoinStatus(
      c.Symbol, AssetOf(c.Symbol), c.Supported, c.Supported ? null : c.Note, downloaded, first, last,
      trades.Count, trades.Count > 0 ? Day(trades.Min()) : null, trades.Count > 0 ? Day(trades.Max()) : null,
      queued, state, note, mb, sec, diskMb, laneMb,
      view.Turnover.TryGetValue(c.Symbol, out var t) ? t : null, job?.Bulk ?? false,
      keptUp,
      tape.Count == 0 ? null : $"{tape.Min(j => j.From):yyyy-MM-dd}..{tape.Max(j => j.To):yyyy-MM-dd}",
      percent, part, at, eta, goingMb, ahead);
  }

  /// Живая полоска загрузки монетки: процент по долям фаз, оценка оставшихся минут и уже
  /// скачанные мегабайты. Не идёт — кто в очереди впереди.
  private (double? Percent, string Part, string At, double? EtaMinutes, double? GoingMb, string Ahead) Going(
    string symbol, Snapshot view, double? estMb, double? estMin)
  {
    var run = view.Run;
    if (run?.Current is not null && run.Symbol == symbol)
    {
      var phase = Parts.FirstOrDefault(x => x.Label == run.Part);
      // An unknown phase label counts as 0% done. Inside a known phase the file ratio is clamped
      // to 0..1, so a Passed count above Files cannot push the percent past the phase's end.
      var done = phase.Label is null ? 0.0
        : phase.Start + phase.Share * (run.Files > 0 ? Math.Clamp((double)run.Passed / run.Files, 0.0, 1.0) : 0.0);
      var elapsed = run.JobStartedUtc is { } started ? (DateTime.UtcNow - started).TotalMinutes : 0;
      // Progress extrapolates from elapsed time only once at least 3% is done; below that the
      // elapsed-time ratio is too noisy, so the static estimate scales by what is left. Example:
      // 10 min elapsed at 25% done gives 10 × 0.75 / 0.25 = 30 min left.
      var eta = done >= 0.03 && elapsed > 0 ? elapsed * (1 - done) / done : estMin * (1 - done);
      var dir = Store.SymbolDir(symbol);
      double? goingMb = Directory.Exists(dir)
        ? Math.Round(new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1e6, 0) : 0;
      return (Math.Round(done * 100), run.Part, run.At, eta is { } m ? Math.Round(m, 1) : (double?)null, goingMb, null);
    }
    // When another coin is running, that coin is reported as ahead. Otherwise it is the queue
    // head, but only if some entry for this symbol comes later; an empty queue gives null.
    var ahead = run?.Current is not null && run.Symbol is { } current
      ? current
      : view.Queue.TakeWhile(j => j.Symbol != symbol).Select(j => j.Symbol).FirstOrDefault();
    return (0, null, null, null, null, ahead);
  }

  /// Оценка объёма (МБ) и времени (мин) котировок монетки: минуты от листинга (не раньше
  /// `ArchiveStart`) до сейчас, у снятой с торгов — до даты поставки.
  public static (double? Mb, double? Min) Estimate(CoinEntry c, DateTime? nowUtc = null)
  {
    if (c.OnboardDateMs is not { } onboard) return (null, null);
    var now = nowUtc ?? DateTime.UtcNow;
    var from = DateTimeOffset.FromUnixTimeMilliseconds(onboard).UtcDateTime;
    if (from < ArchiveStart) from = ArchiveStart;
    // The delivery date ends the span only for a delisted coin whose delivery is already past;
    // otherwise the span runs to now.
    var to = c.State == CoinState.Delisted && c.DeliveryDateMs is { } delivery && delivery < new DateTimeOffset(now).ToUnixTimeMilliseconds()
      ? DateTimeOffset.FromUnixTimeMilliseconds(delivery).UtcDateTime : now;
    var minutes = Math.Max(0, (to - from).TotalMinutes);
    // Example: 1,000,000 minutes gives 1e6 × 30 / 1e6 = 30 MB and 1 + 1e6 × 0.0002 / 60 ≈ 4.3 min;
    // the 1 is a fixed one-minute floor.
    return (Math.Round(minutes * BytesPerMinute / 1e6, 1), Math.Round(1 + minutes * SecondsPerMinute / 60, 1));
  }

  /// Доли фаз загрузки котировок в общем проценте: (фаза, начало, доля).
  private static readonly (string Label, double Start, double Share)[] Parts =
    [("минутки", 0.00, 0.50), ("финансирование", 0.50, 0.05), ("маркировка", 0.55, 0.45)];

  private (double? Mb, double? LaneMb) Sizes(string symbol)
  {
    double Mb(string path) => Directory.Exists(path)
      ? Math.Round(new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1e6, 1) : 0.0;
    var dir = Store.SymbolDir(symbol);
    var changed = Directory.Exists(dir) ? Directory.GetLastWriteTimeUtc(dir) : DateTime.MinValue;
    var lane = Path.Combine(dir, "trades");
    if (Directory.Exists(lane)) changed = new[] { changed, Directory.GetLastWriteTimeUtc(lane) }.Max();
    var manifest = Store.ManifestPath(symbol);
    if (File.Exists(manifest)) changed = new[] { changed, File.GetLastWriteTimeUtc(manifest) }.Max();
    // The size cache is invalidated by the newest write time of the symbol folder, the trades
    // folder and the manifest. A change deep inside a subfolder does not touch these times, so it
    // can go unseen.
    if (_sizes.TryGetValue(symbol, out var hit) && hit.Changed == changed) return (hit.Mb, hit.LaneMb);
    double total = Mb(dir), lm = Mb(lane);
    // Quote size is the whole folder minus the trade tape, so the tape is not counted twice.
    // Example: 120.4 MB total with 80.0 MB of tape gives 40.4 MB of quotes.
    _sizes[symbol] = (changed, Math.Round(total - lm, 1), lm);
    return (Math.Round(total - lm, 1), lm);
  }

  private readonly ConcurrentDictionary<string, (DateTime Changed, double Mb, double LaneMb)> _sizes = new();

  /// Первый и последний день минуток монетки: по первому месячному файлу `.m2` и по хвосту
  /// REST (нет его — по последнему месяцу); кэш по времени записи файлов.
  private readonly ConcurrentDictionary<string, (DateTime Changed, string First, string Last)> _minutes = new();

  private (string First, string Last) MinutesSpan(string symbol)
  {
    var dir = Path.Combine(Store.SymbolDir(symbol), "minutes");
    if (!Directory.Exists(dir)) return (null, null);
    var files = Directory.GetFiles(dir, "*.m2").Select(Path.GetFileName).OfType<string>().ToList();
    // The cache key is the newest write time among the .m2 files, so it does not change when only
    // the REST tail changes.
    var changed = files.Select(f => File.GetLastWriteTimeUtc(Path.Combine(dir, f))).DefaultIfEmpty(DateTime.MinValue).Max();
    if (_minutes.TryGetValue(symbol, out var hit) && hit.Changed == changed) return (hit.First, hit.Last);
    // Only names of 10 characters with a dash at index 4 count, read as year in chars 0–3 and
    // month in chars 5–6; ordinal sorting then orders them by date.
    var daily = files.Where(f => f.Length == 10 && f[4] == '-').Order(StringComparer.Ordinal).ToList();
    string first = null, last = null;
    if (daily.Count > 0)
    {
      var (y, m) = (int.Parse(daily[0][..4]), int.Parse(daily[0][5..7]));
      var bars = Store.ReadMonth(symbol, y, m);
      if (bars.Count > 0) first = Day(CryptoStore.UtcDay(bars[0].OpenTimeMs));
    }
    var tail = Store.ReadRestTail(symbol);
    // The last day comes from the REST tail when it has bars, because it reaches past the last
    // archived month.
    if (tail.Count > 0) last = Day(CryptoStore.UtcDay(tail[^1].OpenTimeMs));
    else if (daily.Count > 0)
    {
      var (y, m) = (int.Parse(daily[^1][..4]), int.Parse(daily[^1][5..7]));
      var bars = Store.ReadMonth(symbol, y, m);
      if (bars.Count > 0) last = Day(CryptoStore.UtcDay(bars[^1].OpenTimeMs));
    }
    _minutes[symbol] = (changed, first, last);
    return (first, last);
  }

  private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd");

  /// Метка службы launchd из `FUTURES_TESTER_CRYPTO_SERVICE`; `null` — служба в этой копии
  /// не запускается.
  public string ServiceLabel { get; init; }

  public string LogDir =>
    Environment.GetEnvironmentVariable("FUTURES_TESTER_LOGS")
    ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_dataRoot).TrimEnd(Path.DirectorySeparatorChar)) ?? _dataRoot, "logs");

  /// Поставить котировки монетки в очередь и разбудить службу. Нечего скачивать — ошибка,
  /// не тихое «нет».
  public object Load(string symbol)
  {
    var s = (symbol ?? "").Trim().ToUpperInvariant();
    if (Registry()?.Find(s) is not { } c) throw new ArgumentException("Монеты «" + s + "» нет в списке Binance");
    // A coin whose status carries an offer text cannot be queued, and the request fails with that
    // text.
    if (Status(c, View()).Offer is { } off) throw new ArgumentException($"{s}: {off}");
    var added = new CryptoQueue(Store).Add(new CryptoJob(s, null, null, false));
    var waiting = Start();
    return new { added, waiting, progress = Progress(s) };
  }

  /// Сколько дней, мегабайт и минут займёт лента сделок монетки за период — до согласия
  /// пользователя. Границы те же, что у `LoadTape`: минутки на диске (или дата листинга)
  /// и вчерашний день.
  public object TapeEstimate(string symbol, string fromText, string toText)
  {
    var s = (symbol ?? "").Trim().ToUpperInvariant();
    if (Registry()?.Find(s) is not { } c) throw new ArgumentException("Монеты «" + s + "» нет в списке Binance");
    if (!DateOnly.TryParseExact(fromText, "yyyy-MM-dd", out var from) || !DateOnly.TryParseExact(toText, "yyyy-MM-dd", out var to) || to < from)
      throw new ArgumentException("Период ленты: даты ГГГГ-ММ-ДД, конец не раньше начала");
    var view = View();
    var yesterday = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1);
    if (view.Stored.Contains(s))
    {
      var (first, last) = MinutesSpan(s);
      // The period is clamped to the stored minutes so the estimate matches what LoadTape would
      // queue.
      if (first is not null) { var d = DateOnly.ParseExact(first, "yyyy-MM-dd"); if (from < d) from = d; }
      if (last is not null) { var d = DateOnly.ParseExact(last, "yyyy-MM-dd"); if (to > d) to = d; }
    }
    else if (c.OnboardDateMs is { } onboard)
    {
      var d = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(onboard).UtcDateTime);
      if (from < d) from = d;
    }
    if (to > yesterday) to = yesterday;
    // Both ends are inclusive: 2024-01-01..2024-01-03 is 3 days. A range emptied by clamping gives
    // 0.
    var asked = Math.Max(0, to.DayNumber - from.DayNumber + 1);
    // Мегабайт ленты на день — по уже скачанной ленте монетки.
    double? PerDay(string sym)
    {
      if (!view.Stored.Contains(sym)) return null;
      var tapeDays = Kept(sym).Trades.Count;
      // MB per day is the stored tape size divided by the number of tape days on disk.
      return tapeDays == 0 ? null : Sizes(sym).LaneMb / tapeDays;
    }
    var perDay = PerDay(s);
    if (perDay is not null)
      return new { requested = asked, mb = Math.Round(perDay.Value * asked), byRule = false,
        minutes = Math.Round(1 + perDay.Value * asked * TapeMinPerMb, 0) };
    // Своей ленты нет — по самой ёмкой на день ленте из скачанных монеток, без них — 5 МБ в день.
    var rule = view.Stored.Select(PerDay).OfType<double>().DefaultIfEmpty(5).Max();
    return new { requested = asked, mb = Math.Round(rule * asked), byRule = true,
      minutes = Math.Round(1 + rule * asked * TapeMinPerMb, 0) };
  }

  public object LoadTape(string symbol, string fromText, string toText)
  {
    var s = (symbol ?? "").Trim().ToUpperInvariant();
    if (Registry()?.Find(s) is not { } c) throw new ArgumentException("Монеты «" + s + "» нет в списке Binance");
    if (!c.Supported) throw new ArgumentException($"{s}: {c.Note}");
    var view = View();
    // The tape is checked against the stored minutes, so it is refused while the quotes are
    // missing or still queued.
    if (!view.Stored.Contains(s) || view.Queue.Any(j => j.Symbol == s && !j.Trades))
      throw new ArgumentException($"Сначала скачайте лёгкие котировки {s} — кнопка «Загрузить»: лента сверяется с ними");
    if (!DateOnly.TryParseExact(fromText, "yyyy-MM-dd", out var from) || !DateOnly.TryParseExact(toText, "yyyy-MM-dd", out var to) || to < from)
      throw new ArgumentException("Период ленты: даты ГГГГ-ММ-ДД, конец не раньше начала");
    var (first, last) = MinutesSpan(s);
    var yesterday = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1);
    if (first is not null) { var d = DateOnly.ParseExact(first, "yyyy-MM-dd"); if (from < d) from = d; }
    if (last is not null) { var d = DateOnly.ParseExact(last, "yyyy-MM-dd"); if (to > d) to = d; }
    if (to > yesterday) to = yesterday;
    if (to < from) throw new ArgumentException($"У {s} нет минуток в этом периоде (есть с {CryptoDay(first)} по {CryptoDay(last)})");
    // Задачи по месяцам: первая — с начала периода, дальше — с первого числа.
    var jobs = new List<CryptoJob>();
    // Each loop step jumps to the first day of the next month. Example: 2024-01-20..2024-03-05
    // gives jobs 01-20..01-31, 02-01..02-29 and 03-01..03-05.
    for (var d = from; d <= to;)
    {
      var month = new DateOnly(d.Year, d.Month, 1).AddMonths(1);
      var end = month.AddDays(-1);
      jobs.Add(new CryptoJob(s, d, end < to ? end : to, false));
      d = new DateOnly(d.Year, d.Month, 1).AddMonths(1);
    }
    var added = new CryptoQueue(Store).AddMany(jobs);
    return new { added, jobs = jobs.Count, waiting = Start(), from = from.ToString("yyyy-MM-dd"), to = to.ToString("yyyy-MM-dd") };
  }

  private static string CryptoDay(string iso) =>
    iso is null ? "—" : string.Join('.', iso.Split('-').Reverse());

  private static IEnumerable<CoinEntry> ForAll(CoinRegistry registry, Snapshot view) =>
    registry.Coins.Where(c => c.Supported && c.State == CoinState.Trading && !view.Stored.Contains(c.Symbol)
      && (c.InMonthly || c.InDaily));

  /// Монетки, лежащие на диске, по алфавиту.
  public string[] StoredSymbols()
  {
    return View().Stored.Order(StringComparer.Ordinal).ToArray();
  }

  /// Загрузить все: бюджет диска поднимается до `AllBudgetGb`, котировки всех торгуемых монет,
  /// которых на диске ещё нет, встают в очередь массовыми задачами, служба будится.
  public object LoadAll()
  {
    CryptoSettings.RaiseBudget(Store, AllBudgetGb);
    var registry = Registry();
    var jobs = registry is null ? new List<CryptoJob>()
      : ForAll(registry, View()).Select(c => new CryptoJob(c.Symbol, null, null, true)).ToList();
    var added = new CryptoQueue(Store).AddMany(jobs);
    return new { added, waiting = Start(), disk = Disk() };
  }

  /// Остановить всё: убрать из очереди массовые задачи; вместе с ответом — состояние диска.
  public object StopAll() => new { removed = new CryptoQueue(Store).RemoveBulk(), disk = Disk() };

  /// Размер хранилища в байтах — пересчитывается не чаще раза в 30 секунд.
  private (DateTime Utc, double Bytes)? _disk;

  /// Что занято на диске, сколько свободно и сколько ещё осталось скачать: без этого виден
  /// только список монет, а место кончается на диске.
  public object Disk()
  {
    var v = View();
    var cfg = CryptoSettings.Read(Store);
    // The full recursive walk of the store is throttled to once every 30 seconds.
    if (_disk is not { } cached || (DateTime.UtcNow - cached.Utc).TotalSeconds > 30)
      _disk = (DateTime.UtcNow, Directory.Exists(Store.Root)
        ? new DirectoryInfo(Store.Root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => (double)f.Length) : 0);
    double free;
    try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Store.Root))).AvailableFreeSpace; }
    catch (Exception e) when (e is IOException or ArgumentException) { free = 0; } // диска нет — не фатально
    var run = new CryptoRunStatus(Store).Read();
    var queued = v.Queue.Count(j => j.Bulk);
    var registry = Registry();
    var left = registry is null ? new List<CoinEntry>() : ForAll(registry, v).ToList();
    var everything = v.Stored.Count;
    var have = Math.Round(_disk.Value.Bytes / 1073741824.0, 2);
    var budget = cfg.BudgetGb;
    var freeGb = Math.Round(free / 1073741824.0, 1);
    // Estimate returns MB (1e6 bytes); they are converted to the same GB as `have`.
    var leftGb = Math.Round(left.Sum(c => Estimate(c).Mb ?? 0) * 1e6 / 1073741824.0, 1);
    var leftMin = Math.Round(left.Sum(c => Estimate(c).Min ?? 0));
    // This sums the size estimate (Mb) of the queued bulk jobs, converted to GB.
    var queueGb = Math.Round(v.Queue.Where(j => j.Bulk).Sum(j => registry?.Find(j.Symbol) is { } e ? Estimate(e).Mb ?? 0 : 0) * 1e6 / 1073741824.0, 1);
    return new
    {
      everything, have, budget, freeGb, queue = queued,
      left = left.Count, leftGb, leftMin, queueGb,
      now = Running() ? run?.Current : null,
      stopped = run?.Stopped,
    };
  }

  /// Служба, подставленная снаружи; без неё и без метки launchd под надзором запускается
  /// своя дочерняя служба.
  public ICryptoService Child { get; init; }

  private Lazy<ChildCryptoService> _child;

  /// <summary>
  /// The child service is created lazily, at most once, and only when no label is set and
  /// Supervised.On holds; an injected Child always wins.
  /// </summary>
  private ICryptoService ChildService =>
    Child ?? (ServiceLabel is null && Supervised.On ? LazyInitializer.EnsureInitialized(
      ref _child, () => new Lazy<ChildCryptoService>(() => new ChildCryptoService(_dataRoot, LogDir, null))).Value : null);

  private string RegistryMissing()
  {
    var err = CoinRegistry.ErrorPathIn(Store);
    try
    {
      if (File.Exists(err)) return $"Binance не отвечает ({AtomicFile.ReadAllText(err).Trim()}): проверьте интернет; в некоторых странах биржа закрыта. Программа попробует снова через пару минут.";
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    return "Список монет Binance загружается — через минуту он будет здесь.";
  }

  /// Пора ли будить службу. Идёт — нет. Списка монет нет — не чаще раза в 2 минуты. Запусков
  /// ещё не было — сразу, если очередь непуста, иначе через час после списка. Дальше — раз в
  /// 12 часов, а при непустой очереди — раз в 20 минут.
  public static bool Due(DateTime? lastStart, DateTime now, DateTime? registryUtc, bool waiting, bool running)
  {
    if (running) return false;
    // With no registry yet, a start is allowed at most every 2 minutes, so the service can fetch
    // the list.
    if (registryUtc is null) return lastStart is null || now - lastStart >= TimeSpan.FromMinutes(2);
    if (lastStart is null) return waiting || now - registryUtc >= TimeSpan.FromHours(1);
    return now - lastStart >= TimeSpan.FromHours(12) || waiting && now - lastStart >= TimeSpan.FromMinutes(20);
  }

  /// Очередной опрос: разбудить службу, если пора; отдаёт время последнего запуска.
  public DateTime? Tick(DateTime? lastStart, DateTime now)
  {
    var reg = CoinRegistry.PathIn(Store);
    DateTime? registryUtc = File.Exists(reg) ? File.GetLastWriteTimeUtc(reg) : null;
    bool waiting;
    try { waiting = new CryptoQueue(Store).Read().Count > 0; }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { waiting = false; }
    if (!Due(lastStart, now, registryUtc, waiting, Running())) return lastStart;
    var error = Start();
    if (error is not null) Console.WriteLine("Крипта: " + error);
    return now;
  }

  /// Запустить службу крипты; `null` — запущена, иначе причина текстом для человека.
  public string Start()
  {
    var child = ChildService;
    if (child is not null) return child.Start();
    if (ServiceLabel is null) return "служба крипты в этой копии не запускается";
    try
    {
      // getuid builds the gui/<uid> launchd domain of the current user.
      using var run = Process.Start(new ProcessStartInfo("/bin/launchctl")
        { ArgumentList = { "kickstart", $"gui/{getuid()}/{ServiceLabel}" }, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
      if (run is null) return "launchctl не запустился";
      // Both pipes are drained asynchronously, so a full pipe buffer cannot block launchctl before
      // the 5-second wait runs out.
      var error = run.StandardError.ReadToEndAsync();
      run.StandardOutput.ReadToEndAsync();
      if (!run.WaitForExit(5000))
      {
        try { run.Kill(); } catch (InvalidOperationException) { } // за долю секунды мог выйти сам
        return "служба крипты не ответила за 5 с — загрузка пойдёт в 02:15 или 14:15";
      }
      return run.ExitCode == 0 ? null
        : "служба крипты не запустилась (" + (error.Wait(1000) ? error.Result.Trim() : "") + ") — загрузка пойдёт в 02:15 или 14:15";
    }
    catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
      or DllNotFoundException or EntryPointNotFoundException)
    {
      return "служба крипты не запустилась (" + e.Message + ")";
    }
  }

  private bool Running()
  {
    var child = ChildService;
    if (child is not null) return child.Running();
    if (ServiceLabel is null
      || !OperatingSystem.IsMacOS()) return false; // «результата нет», не падение
    try
    {
      using var run = Process.Start(new ProcessStartInfo("/bin/launchctl")
        { ArgumentList = { "print", $"gui/{getuid()}/{ServiceLabel}" }, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
      if (run is null) return false;
      var text = run.StandardOutput.ReadToEnd();
      // If the 5-second wait runs out, the text that was already read is still checked.
      run.WaitForExit(5000);
      return text.Contains("state = running", StringComparison.Ordinal);
    }
    catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
  }

  /// Что происходит с монеткой: есть ли задача и идёт ли служба. Хвост лога отдаётся
  /// как есть — отчёт службы и так написан человеку.
  public object Progress(string symbol)
  {
    var s = (symbol ?? "").Trim().ToUpperInvariant();
    var coin = Get(s) ?? throw new ArgumentException("Монеты «" + s + "» нет в списке Binance");
    var running = coin.Queued && Running();
    string tail = null; // в двух последних логах строк о монетке нет — нет и хвоста
    // Log names sort ordinally, so the two newest crypto-*.log files are checked, newest first.
    foreach (var file in Directory.Exists(LogDir)
      ? Directory.EnumerateFiles(LogDir, "crypto-*.log").OrderByDescending(f => f, StringComparer.Ordinal).Take(2)
      : [])
    {
      try
      {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Only the last 64 KiB of each log is read. The first line after the seek may be cut off
        // partway.
        if (stream.Length > 65536) stream.Seek(-65536, SeekOrigin.End);
        using var read = new StreamReader(stream);
        tail = read.ReadToEnd().Split('\n')
          .LastOrDefault(l => l.StartsWith(s + " ", StringComparison.Ordinal) || l.Contains(" " + s + ":", StringComparison.Ordinal))?.Trim();
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
      if (tail is not null) break;
    }
    return new { coin, running, tail };
  }
}
