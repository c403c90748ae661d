/*
 * Drives three crypto commands: a one-off import of one coin, adding a coin to the queue, and a
 * full run of the queue. Import and run follow the same sequence: parse the arguments, take the
 * single crypto lock, open an HttpClient and a BinanceArchive, build a CryptoRunner with the
 * storage limit, then print each returned report through Print. Queue takes no lock and downloads
 * nothing; it only checks the coin against an existing registry file and records the job. Exit
 * codes are 0 for success, 1 for failures or reported problems, 2 for bad arguments or a rejected
 * coin, and 3 when the lock is busy.
 */
using System.IO;
using System.Net.Http;
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Import;

namespace FuturesTester.Cli;

/// <summary>
/// Загрузка крипты: разовая загрузка монеты (<c>crypto-import</c>), постановка в очередь
/// (<c>crypto-queue</c>) и общий запуск очереди (<c>crypto-run</c>).
/// Несобираемая монета не берётся вовсе.
/// </summary>
internal static class CryptoImportCommand
{
    /// <summary>
    /// Argument errors become a message on stderr and a null result, which each caller turns into
    /// exit code 2.
    /// </summary>
    private static CryptoArgs? Parse(string command, string[] args)
    {
        try
        {
            return CryptoArgs.Parse(command, args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return null;
        }
    }

    private static HttpClient Http()
    {
        // The client cancels any single request that runs longer than ten minutes, and the
        // User-Agent header goes with every request.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("futures-tester/1.0");
        return http;
    }

    /// <summary>Предел родного хранилища — из аргумента --budget-gb, иначе из настройки.</summary>
    private static CryptoLimits Limits(CryptoArgs a, CryptoStore store) =>
        new((long)((a.BudgetGb ?? CryptoSettings.Read(store).BudgetGb) * 1_073_741_824));

    // Замок один на всю крипту: вторая загрузка ждёт его освобождения до трёх секунд,
    // не трогая хранилище.
    private static ImportLock? Lock(Options opts, CryptoStore store)
    {
        // The first attempt plus six retries 500 ms apart gives up to three seconds of waiting
        // before giving up.
        var taken = ImportLock.TryTake(opts.DataRoot, "crypto");
        for (var i = 0; taken == null && i < 6; i++)
        {
            Thread.Sleep(500);
            taken = ImportLock.TryTake(opts.DataRoot, "crypto");
        }
        if (taken == null)
        {
            Console.WriteLine($"Загрузка крипты уже идёт ({ImportLock.PathFor(opts.DataRoot, "crypto")}).");
            return null;
        }
        // Leftover temporary files are cleared only once the lock is held, so clearing does not
        // run while another holder of the lock is active.
        var cleared = store.ClearTmp();
        if (cleared > 0)
        {
            Console.WriteLine($"Убраны недокачанные файлы прошлой загрузки: {cleared}.");
        }
        return taken;
    }

    public static int Run(Options opts, string[] args)
    {
        var a = Parse("crypto-import", args);
        if (a == null)
        {
            return 2;
        }
        var store = new CryptoStore(opts.DataRoot);
        // The lock is disposed when the method exits, after the runner has finished, so it is
        // released on every return path, including exceptions.
        using var taken = Lock(opts, store);
        if (taken == null)
        {
            return 3;
        }
        using var http = Http();
        var archive = new BinanceArchive(http);
        try
        {
            var registry = Registry(store, archive);
            if (registry == null)
            {
                return 1;
            }
            // Judge has already printed the reason when it returns null.
            var coin = Judge(registry, a.Symbol);
            if (coin == null)
            {
                return 2;
            }
            var runner = new CryptoRunner(archive, store, Limits(a, store));
            var reports = runner.ImportAsync(coin, a.From, a.To).GetAwaiter().GetResult();
            foreach (var (what, r) in reports)
            {
                Print(a.Symbol + " " + what, r);
            }
            if (coin.Note.Length > 0)
            {
                Console.WriteLine("Заметка о монете: " + coin.Note);
            }
            // A problem in any report makes the exit code 1, even though the import itself ran to
            // the end.
            return reports.Any(r => r.Report.Problems.Count > 0) ? 1 : 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{a.Symbol}: загрузка прервана — {e.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Реестр монет моложе суток берётся из файла. Иначе он обновляется у биржи; не вышло —
    /// берётся прежний из файла с сообщением об этом, а без файла — отказ.
    /// </summary>
    private static CoinRegistry? Registry(CryptoStore store, BinanceArchive archive)
    {
        var path = CoinRegistry.PathIn(store);
        // Freshness is judged by the file's last write time. A file written 23 hours ago is loaded
        // as is, while one written 25 hours ago triggers a refresh from the exchange.
        if (File.Exists(path) &&
            File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddHours(-24))
        {
            return CoinRegistry.Load(path);
        }
        try
        {
            return CoinRegistry.RefreshAsync(archive, store, DateTime.UtcNow).GetAwaiter().GetResult().Registry;
        }
        catch (Exception e) when (File.Exists(path))
        {
            // This branch applies only when a file exists at the moment of the failure. The older
            // registry is then used, and its build time is shown.
            var prior = CoinRegistry.Load(path);
            Console.WriteLine($"Список монет не обновлён ({e.Message}) — взят прежний " +
                              $"от {prior.BuiltUtc:yyyy-MM-dd HH:mm} UTC.");
            return prior;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Список монет не получен: " + e.Message);
            return null;
        }
    }

    /// <summary>Монета обязана быть в реестре; если её нет — подсказываются похожие.
    /// Несобираемая — это отказ со своей причиной, а не «такой монеты нет».</summary>
    private static CoinEntry? Judge(CoinRegistry registry, string symbol)
    {
        var c = registry.Find(symbol);
        if (c == null)
        {
            // Suggestions come only from supported coins whose symbol contains the typed text,
            // ignoring case, and there are at most eight of them.
            var similar = registry.Coins
                .Where(c => c.Supported && c.Symbol.Contains(symbol, StringComparison.OrdinalIgnoreCase))
                .Take(8).Select(c => c.Symbol).ToList();
            Console.Error.WriteLine(symbol + ": такой монеты нет ни в архиве, ни у биржи" +
                (similar.Count > 0 ? ". Похожие: " + string.Join(", ", similar) : ""));
            return null;
        }
        if (!c.Supported)
        {
            Console.Error.WriteLine(symbol + ": не берём — " + c.Note);
            return null;
        }
        return c;
    }

    /// <summary>Добавляет монету в очередь. Если реестр уже есть, монета проверяется по нему,
    /// иначе загрузка молча её пропустит.</summary>
    public static int Queue(Options opts, string[] args)
    {
        var a = Parse("crypto-queue", args);
        if (a == null)
        {
            return 2;
        }
        var store = new CryptoStore(opts.DataRoot);
        var registryPath = CoinRegistry.PathIn(store);
        // Loading the registry here never contacts the exchange; only an existing file is
        // consulted.
        if (File.Exists(registryPath) && Judge(CoinRegistry.Load(registryPath), a.Symbol) == null)
        {
            return 2;
        }

        var queue = new CryptoQueue(store);
        var job = new CryptoJob(a.Symbol, a.From, a.To);
        // A false result from Add is reported as the job already being in the queue.
        Console.WriteLine(queue.Add(job) ? $"В очереди: {job}." : $"Уже в очереди: {job}.");
        Console.WriteLine($"Ждут: {queue.Read().Count}. Загрузит ближайший запуск " +
                          $"(crypto-run, служба крипты в 02:15 и 14:15).");
        return 0;
    }

    /// <summary>
    /// Один общий запуск очереди крипты. Машина не засыпает до конца запуска; с --max-hours запуск
    /// останавливается по пределу времени, а недоделанное остаётся в очереди.
    /// </summary>
    public static int RunAll(Options opts, string[] args)
    {
        // The keep-awake flag is set before anything else and cleared on dispose when the method
        // returns. On non-Windows it is null, which the using statement accepts.
        using var awake = KeepAwake.Start();
        var a = Parse("crypto-run", args);
        if (a == null)
        {
            return 2;
        }
        var store = new CryptoStore(opts.DataRoot);
        using var taken = Lock(opts, store);
        if (taken == null)
        {
            return 3;
        }
        using var http = Http();
        // Without MaxHours the token source has no timer and is never cancelled by this method.
        using var timeout = a.MaxHours is { } hours
            ? new CancellationTokenSource(TimeSpan.FromHours(hours))
            : new CancellationTokenSource();
        try
        {
            // The settings warning is shown only when BudgetGb is absent, because only then does
            // Limits read the settings.
            if (a.BudgetGb == null &&
                CryptoSettings.Read(store).Unreadable is { } broken)
            {
                Console.WriteLine("✗ " + broken);
            }
            var archive = new BinanceArchive(http);
            var runner = new CryptoRunner(archive, store, Limits(a, store));
            var result = runner.RunAsync(timeout.Token).GetAwaiter().GetResult();
            foreach (var p in result.Problems)
            {
                Console.WriteLine("✗ " + p);
            }
            foreach (var k in result.Known)
            {
                Console.WriteLine("· " + k);
            }
            foreach (var (what, r) in result.Reports)
            {
                Print(what, r);
            }
            // The queue is read again after the run to show how many jobs remain, including those
            // left behind by a time limit.
            var left = new CryptoQueue(store).Read().Count;
            Console.WriteLine($"Крипта: {(result.Red ? "ЕСТЬ ПРОБЛЕМЫ" : "без ошибок")}; " +
                              $"частей загрузки {result.Reports.Count}, в очереди осталось {left}.");
            return result.Red ? 1 : 0;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Only cancellation caused by the time limit lands here; any other cancellation falls
            // through to the general handler below.
            Console.WriteLine($"Крипта: остановлено по пределу {a.MaxHours} ч — недоделанное " +
                              "осталось в очереди, продолжит следующий запуск.");
            return 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Загрузка крипты прервана — " + e.Message);
            return 1;
        }
    }

    /// <summary>Выводит отчёт: заметки — строками «·» (до 20), проблемы — строками «✗» (до 30),
    /// скачанное — в МБ.</summary>
    private static void Print(string what, CryptoImportReport r)
    {
        // Trade-specific counters appear only for reports whose label ends in сделки.
        var trades = what.EndsWith("сделки", StringComparison.Ordinal);
        // Bytes are divided by one million, so 2 500 000 bytes prints as 2.5 МБ.
        Console.WriteLine(
            $"{what}: прочитано файлов {r.FilesRead}, без изменений {r.FilesUpToDate}, " +
            $"скачано {r.BytesDownloaded / 1e6:0.0} МБ" +
            (trades ? $", дней склеенных {r.TradeDaysAggregated}, сырых {r.TradeDaysRaw}, " +
                      $"пропусков номеров сделок {r.IdGapMissing}" : "") +
            (r.Problems.Count > 0 ? $" — ПРОБЛЕМ {r.Problems.Count}" : " — без ошибок"));
        if (r.Waiting != null)
        {
            Console.WriteLine("  … " + r.Waiting);
        }
        foreach (var line in r.Journal.Take(20))
        {
            Console.WriteLine("  · " + line);
        }
        // Beyond twenty journal lines only the remaining count is printed. For example, 27 lines
        // show twenty lines and then ещё 7.
        if (r.Journal.Count > 20)
        {
            Console.WriteLine($"  · … ещё {r.Journal.Count - 20} (всё — в import.log монеты)");
        }
        foreach (var line in r.Problems.Take(30))
        {
            Console.WriteLine("  ✗ " + line);
        }
        if (r.Problems.Count > 30)
        {
            Console.WriteLine($"  ✗ … ещё {r.Problems.Count - 30} (всё — в import.log монеты)");
        }
    }
}
