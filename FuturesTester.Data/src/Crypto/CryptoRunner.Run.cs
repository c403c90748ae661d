/*
 * Runs one scheduled pass over the coin store. It first refreshes the coin list, falling back to
 * the stored list if the refresh fails; with no stored list it records an error file and stops. It
 * then works the queue's manual jobs and tops up every stored coin, retrying failed trade days
 * along the way. After that it runs the remaining queue jobs, then reports trade holes for each
 * stored coin. The local state `done`, `tried` and `stoppedWhy` is shared by the nested functions
 * and loops, and it decides what is skipped and when the passes stop.
 */
namespace FuturesTester.Data.Crypto;

using FuturesTester.Data.Storage;
public sealed partial class CryptoRunner
{
    /// <summary>Прогон по расписанию: обновить список монет, отработать очередь, докачать каждую
    /// монету хранилища, собрать дыры в сделках.</summary>
    public async Task<CryptoRunResult> RunAsync(CancellationToken ct = default)
    {
        var result = new CryptoRunResult();
        // The error file is written only when no list at all could be had, and it is deleted after
        // any successful refresh.
        var errorPath = CoinRegistry.ErrorPathIn(_store);
        CoinRegistry registry;
        try
        {
            (registry, _) = await CoinRegistry.RefreshAsync(_archive, _store, Now, ct);
            if (File.Exists(errorPath)) File.Delete(errorPath);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Список не обновился: без прежнего списка прогон кончается, с ним — идёт по прежнему.
            if (!File.Exists(CoinRegistry.PathIn(_store)))
            {
                // Writing the error file is best effort: I/O or permission failures are swallowed,
                // so the run still returns its problem.
                try { CryptoStore.WriteText(errorPath, $"{Now:yyyy-MM-dd HH:mm} UTC: {ex.Message}"); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                result.Problems.Add($"список монет не получен: {ex.Message}");
                return result;
            }
            registry = CoinRegistry.Load(CoinRegistry.PathIn(_store));
            result.Problems.Add($"список монет не обновлён (взят прежний от {registry.BuiltUtc:yyyy-MM-dd HH:mm} UTC): {ex.Message}");
        }

        var queue = new CryptoQueue(_store);
        // Maps a symbol to whether its minutes had no problems in this run. An entry means
        // minutes, funding and mark were already handled, so later imports pass it as minutesClean
        // and skip them.
        var done = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Keyed by symbol and range. A job that stays queued after a failure is not picked again
        // in this run, otherwise the `while` loops over Next would repeat it endlessly.
        var tried = new HashSet<(string, DateOnly?, DateOnly?)>();
        CryptoJob? Next(bool bulk)
        {
            // The queue is re-read on every call, so removals made by RunJob are seen. An
            // unreadable queue yields null, which ends the loop that asked.
            try { return queue.Read().FirstOrDefault(j => j.Bulk == bulk && !tried.Contains((j.Symbol, j.From, j.To))); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or InvalidDataException)
            { result.Problems.Add($"очередь не читается ({ex.Message}) — задания пропущены, докачка идёт"); return null; }
        }
        // Null means not stopped. Once it is set, the queue loops stop.
        string stoppedWhy = null!;
        var runStatus = new CryptoRunStatus(_store);
        runStatus.Write(new CryptoRunStatus.State(Now, Now, null, null, null, null, null, 0, 0, null));

        async Task RunJob(CryptoJob job)
        {
            // Recorded before any check, so jobs that are removed or that throw are also not
            // retried in this run.
            tried.Add((job.Symbol, job.From, job.To));
            var coin = registry.Find(job.Symbol);
            if (coin is null || !coin.Supported)
            {
                result.Problems.Add($"очередь: {job} — "
                  + $"{(coin is null ? "такой монеты нет ни в архиве, ни у биржи"
                        : $"не берём: {coin.Note}")}; снято с очереди");
                queue.Remove(job);
                return;
            }
            var jobStarted = Now;
            runStatus.Write(new CryptoRunStatus.State(runStatus.Started, Now, job.ToString(), null,
              coin.Symbol, jobStarted, null, 0, 0, null));
            try
            {
                // Progress is reported only for jobs that are not trade jobs.
                var reports = await ImportAsync(coin, job.From, job.To, ct,
                    minutesClean: done.TryGetValue(coin.Symbol, out var doneClean) ? doneClean : null,
                    progress: job.Trades ? null : (part, passed, all, at) =>
                    runStatus.Write(new CryptoRunStatus.State(runStatus.Started, Now, job.ToString(), null,
                        coin.Symbol, jobStarted, part, passed, all, at.ToString("yyyy-MM"))));
                result.Reports.AddRange(reports.Select(r => ($"{job}: {r.Part}", r.Report)));
                var priceParts = reports.Where(r => r.Part is "минутки" or "финансирование" or "маркировка").ToList();
                // Needs all three price parts, none interrupted or stopped. If minutes stop, only
                // one report exists, so Count is 1. When minutesClean came from `done`, no price
                // parts are imported, so neither `done` nor TopUpUtc changes here.
                if (priceParts.Count == 3 && !priceParts.Any(r => r.Report.Interrupted || r.Report.Stopped))
                {
                    done[coin.Symbol] = priceParts[0].Report.Problems.Count == 0;
                    var flags = SymbolManifest.Load(_store.ManifestPath(coin.Symbol), coin.Symbol);
                    flags.TopUpUtc = Now; flags.Save(_store.ManifestPath(coin.Symbol));
                }
                // When no report is stopped, FirstOrDefault gives a default tuple, whose Report is
                // null.
                var stopped = reports.FirstOrDefault(r => r.Report.Stopped).Report;
                if (stopped is not null)
                {
                    // The last problem of the stopped report becomes the reason. The job keeps its
                    // queue place.
                    stoppedWhy = stopped.Problems.LastOrDefault() ?? "остановлено";
                    result.Problems.Add($"очередь: {job} — остановлено, остаётся в очереди");
                    return;
                }
                if (reports.Any(r => r.Report.Interrupted))
                {
                    result.Problems.Add($"очередь: {job} — не все файлы скачаны, остаётся в очереди");
                    return;
                }
                // Reached only with no stop, no interruption and no exception.
                queue.Remove(job);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { result.Problems.Add($"очередь: {job} — {ex.Message}; остаётся в очереди"); }
        }

        try
        {
            // Сначала ручные задания очереди, потом ежедневная докачка.
            while (stoppedWhy is null && Next(false) is { } job) await RunJob(job);
            var today = DateOnly.FromDateTime(Now);
            var yesterday = today.AddDays(-1);
            var stored = StoredSymbols(result.Problems);
            // Монеты с докачанными сделками — первыми, остальные — после.
            var ordered = stored.Where(x => { try { return SymbolManifest.Load(_store.ManifestPath(x), x).TradesKeptUp; }
              catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or InvalidDataException) { return false; } })
                .Concat(stored.Where(x => { try { return !SymbolManifest.Load(_store.ManifestPath(x), x).TradesKeptUp; }
                    catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or InvalidDataException) { return true; } }))
                .ToList();
            foreach (var symbol in ordered)
            {
                try
                {
                    var coin = registry.Find(symbol);
                    if (coin is null || !coin.Supported)
                    {
                        result.Problems.Add($"{symbol} (каждый день): есть в хранилище, но "
                            + $"{(coin is null ? "нет в списке монет" : $"список монет её не берёт: {coin.Note}")} — не докачиваю");
                        continue;
                    }
                    // Монета без докачанных сделок, которую докачивали меньше TopUpHours часов назад, пропускается.
                    var flags = SymbolManifest.Load(_store.ManifestPath(symbol), symbol);
                    // Example: last top-up at 10:00 and now 04:00 next day gives 18 h < 20, so the
                    // coin is skipped. At 07:00 it is 21 h, so the coin proceeds. Coins already
                    // handled in this run are never skipped.
                    if (!done.TryGetValue(symbol, out _) && !flags.TradesKeptUp
                      && flags.TopUpUtc is DateTime last && Now - last < TimeSpan.FromHours(TopUpHours)) continue;
                    runStatus.Write(new CryptoRunStatus.State(runStatus.Started, Now, symbol + " (каждый день)", stoppedWhy,
                        null, null, null, 0, 0, null));
                    // Сделки — со дня после последнего сохранённого по вчера, если монета докачана по сделкам.
                    var trades = _store.TradeDays(symbol);
                    // If the last stored trade day is three days ago, trades load from two days
                    // ago through yesterday. Null, when not kept up, with no trades, or when
                    // already current, makes ImportAsync load no trades.
                    var floor = flags.TradesKeptUp && trades.Count > 0 && trades[^1] < yesterday ? trades[^1].AddDays(1) : (DateOnly?)null;
                    bool? optionClean = done.TryGetValue(symbol, out var refreshClean) ? refreshClean : null;
                    var reports = await ImportAsync(coin, floor, yesterday, ct, minutesClean: optionClean, untilArchive: true);
                    // Taken from `done`, or else from this import's minutes report. It is false
                    // when no minutes report exists.
                    var minutesOk = optionClean
                        ?? (reports.FirstOrDefault(r => r.Part == "минутки").Report is { } minutes && minutes.Problems.Count == 0);
                    if (minutesOk && !reports.Any(r => r.Report.Stopped))
                    {
                        // Дни с не скачанными или не найденными в архиве сделками загружаются повторно.
                        foreach (var (first, lastDay) in Runs(Tried(symbol).Where(t => t.Status != "problem").Select(t => t.Day)))
                        {
                            var retry = await new CryptoImporter(_archive, _store, _limits, _clock)
                                .ImportTradesAsync(symbol, first, lastDay, ct, untilArchive: false);
                            Known.Apply(retry);
                            reports.Add(($"сделки {first:yyyy-MM-dd}–{lastDay:yyyy-MM-dd} (повтор после сбоя)", retry));
                            if (retry.Stopped || retry.Interrupted) break;
                        }
                    }
                    result.Reports.AddRange(reports.Select(r => ($"{symbol} (каждый день): {r.Part}", r.Report)));
                    // Recorded only when this call imported minutes itself and they finished.
                    if (optionClean == null &&
                      reports.FirstOrDefault(r => r.Part == "минутки").Report is { Interrupted: false, Stopped: false } fresh)
                        done[symbol] = fresh.Problems.Count == 0;
                    var stopped = reports.FirstOrDefault(r => r.Report.Stopped).Report;
                    if (stopped is not null)
                    {
                        // `??=` keeps the first reason. Setting it also keeps the final queue loop
                        // from running.
                        stoppedWhy ??= stopped.Problems.LastOrDefault() ?? "остановлено";
                        // Кончился бюджет места — к следующей монете; иначе докачка прекращается.
                        if (stopped.Problems.Any(p => p.Contains("бюджет места", StringComparison.Ordinal)))
                            continue;
                        break;
                    }
                    // A stopped coin never reaches this point, so its top-up time is not moved.
                    if (!reports.Any(r => r.Report.Interrupted))
                    {
                        // Всё скачано — в опись ложится время докачки.
                        var manifest = SymbolManifest.Load(_store.ManifestPath(symbol), symbol);
                        manifest.TopUpUtc = Now;
                        manifest.Save(_store.ManifestPath(symbol));
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                { result.Problems.Add($"{symbol} (каждый день): {ex.Message}"); }
            }

            // Оставшиеся задания очереди: ручные прежде массовых.
            while (stoppedWhy is null && (Next(false) ?? Next(true)) is { } next) await RunJob(next);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the reason is recorded for the final status, then rethrown, which
            // skips the hole scan below.
            stoppedWhy ??= "предел времени прогона — продолжит следующий запуск";
            throw;
        }
        finally
        {
            // Always writes the closing status with no job, carrying the stop reason if there is
            // one.
            runStatus.Write(new CryptoRunStatus.State(runStatus.Started, Now, null, stoppedWhy, null, null, null, 0, 0, null));
        }

        // No problems list is passed, so folder problems already reported above are not added
        // twice.
        foreach (var symbol in StoredSymbols())
        {
            try
            {
                var problem = Holes(symbol);
                if (problem is null) continue;
                // Holes that are recognised as known go to the Known list rather than to Problems.
                var known = Known.Why(symbol, problem);
                if (known is not null) result.Known.Add($"известно ({known}): {problem}");
                else result.Problems.Add(problem);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException)
            { result.Problems.Add($"{symbol}: опись не читается — {ex.Message}"); }
        }

        return result;
    }
}
