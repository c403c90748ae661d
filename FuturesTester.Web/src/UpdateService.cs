using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web;

/// <summary>
/// Обновление программы с сайта: что осталось от прошлой установки, отложенное предложение,
/// скачивание файла с проверкой размера и суммы и передача его на установку.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Где искать обновление по умолчанию — на сайте, вместе со страницей скачивания.</summary>
    public static readonly Uri DefaultManifest = new("https://updates.example/download/version.json");

    /// <summary>Как часто просить сайт заново.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);

    /// <summary>Через сколько снова предложить отложенную версию.</summary>
    public static readonly TimeSpan RemindAfter = TimeSpan.FromHours(20);

    /// <summary>Открытый ключ проверки по умолчанию.</summary>
    public const string OwnerKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUTJT2GBXutO57n8N9ShRQlnu4C8o\n" +
        "FQ1KVj0d8F6aT0E2lF7QgSuP7az9yLrtJOqDZAaj7OC4QrFUMW6pWCK7hg==\n" +
        "-----END PUBLIC KEY-----";

    private readonly string _dir;
    private readonly Uri _manifestUrl;
    private readonly string _channel;
    private readonly HttpClient _http;
    private readonly string _publicKey;
    private readonly Func<DateTime> _now;
    private UpdateManifest? _offer;

    private string _state = "idle";
    private long _done, _total;
    private string? _error;
    private PendingUpdate? _installed;

    private string? _failedVersion;
    private CancellationTokenSource? _download;
    private readonly object _gate = new();

    /// <param name="home">Программный раздел данных.</param>
    /// <param name="current">Простая версия установленной программы; нет — <c>null</c>.</param>
    /// <param name="enabled">Проверять ли обновления вообще.</param>
    /// <param name="manifest">По умолчанию — <see cref="DefaultManifest"/>.</param>
    /// <param name="publicKey">Ключ проверки — по умолчанию <see cref="OwnerKey"/>.</param>
    public UpdateService(string home, string? current, bool enabled, Uri? manifest = null,
        HttpMessageHandler? handler = null, string? publicKey = null, Func<DateTime>? now = null,
        string channel = "release")
    {
        _dir = Path.Combine(home, "updates");
        Current = current;
        // Without a known current version nothing can be compared, so updates stay off.
        Enabled = enabled && current != null;
        _manifestUrl = manifest ?? DefaultManifest;
        _channel = channel;
        _http = handler == null ? new HttpClient() : new HttpClient(handler);

        // No overall timeout, since large downloads take long; stalls are caught per block in
        // Download.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        // Caps buffered bodies at 1 MiB; the installer is streamed with ResponseHeadersRead and is
        // not buffered.
        _http.MaxResponseContentBufferSize = 1 << 20;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LorroZa/" + (current ?? "dev"));

        _publicKey = publicKey ?? OwnerKey;
        _now = now ?? (() => DateTime.UtcNow);

        if (Enabled) Resume();
    }

    /// <summary>Простая версия установленной программы; <c>null</c> — версии нет.</summary>
    public string? Current { get; }

    public bool Enabled { get; }

    /// <summary>Установка — зовётся из <see cref="Download"/> после того, как файл встал на место и сумма сошлась.</summary>
    public Action? Install { get; set; }

    public bool AskSoon { get; private set; }

    public bool Answered { get; private set; }

    private string PendingPath => Path.Combine(_dir, "pending.json");
    private string DonePath => Path.Combine(_dir, "done.json");
    private string FailedPath => Path.Combine(_dir, "failed.json");
    private string DismissedPath => Path.Combine(_dir, "dismissed.json");

    /// <summary>
    /// Простая версия — то, с чем сравниваются; метка сборки вне дела.
    /// </summary>
    public static string? VersionOf(Assembly assembly) =>
        VersionOf(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// Номер из информационной версии без метки сборки; заглушки и предварительные версии — <c>null</c>.
    /// </summary>
    public static string? VersionOf(string? informational)
    {
        if (informational == null) return null;
        var plus = informational.IndexOf('+');
        var core = plus >= 0 ? informational[..plus] : informational;

        // Placeholder versions, prerelease versions and unparsable strings give null, which turns
        // updates off.
        return core is "1.0.0" or "0.0.0" || core.Contains('-') || !Version.TryParse(core, out _)
            ? null
            : core;
    }

    /// <summary>Строго новее <paramref name="than"/>.</summary>
    public static bool Newer(string version, string than) =>
        Version.TryParse(version, out var a) && Version.TryParse(than, out var b) && Normal(a) > Normal(b);

    /// <summary>Та же версия после приведения.</summary>
    private static bool Same(string a, string b) =>
        Version.TryParse(a, out var x) && Version.TryParse(b, out var y) && Normal(x) == Normal(y);

    /// <summary>Недостающие части номера считаются нулями.</summary>
    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Что осталось от прежней установки: начатая и дошедшая до текущей версии — сделана,
    /// начатая на более новую — не установилась.
    /// </summary>
    private void Resume()
    {
        try
        {
            if (File.Exists(PendingPath))
            {
                var began = JsonSerializer.Deserialize<PendingUpdate>(AtomicFile.ReadAllText(PendingPath));
                // Same version as the running one means the started install took effect; a newer
                // one means the program still runs the old version, so it failed; an older or
                // equal one is just dropped.
                if (began != null && Same(began.Version, Current!))
                    AtomicFile.WriteText(DonePath, JsonSerializer.Serialize(began));
                else if (began != null && Newer(began.Version, Current!))
                    AtomicFile.WriteText(FailedPath, JsonSerializer.Serialize(new Dictionary<string, string> { ["version"] = began.Version }));
                File.Delete(PendingPath);
            }

            if (File.Exists(DonePath))
            {
                var installed = JsonSerializer.Deserialize<PendingUpdate>(AtomicFile.ReadAllText(DonePath));
                if (installed != null)
                {
                    // A done record only counts for the version now running; otherwise it is left
                    // from an older install.
                    if (Same(installed.Version, Current!)) (_state, _installed) = ("done", installed);
                    else File.Delete(DonePath);
                }
            }

            if (File.Exists(FailedPath))
            {
                var failedVersion = JsonSerializer.Deserialize<Dictionary<string, string>>(AtomicFile.ReadAllText(FailedPath))
                    ?.GetValueOrDefault("version");
                if (failedVersion != null)
                {
                    // A failure record for a version not newer than the running one is stale and
                    // removed.
                    if (Newer(failedVersion, Current!))
                    {
                        (_failedVersion, _state, _error) = (failedVersion, _state == "done" ? _state : "failed",
                            "Версия " + failedVersion + " не установилась — программа работает как раньше.");
                    }
                    else File.Delete(FailedPath);
                }
            }

            // Leftover installers from earlier runs are deleted at startup; a file that cannot be
            // removed is skipped.
            if (Directory.Exists(_dir))
                foreach (var file in Directory.EnumerateFiles(_dir, "LorroZa-Setup*"))
                    try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only unreadable JSON deletes the records; an I/O or access error leaves them for the
            // next start.
            foreach (var file in new[] { PendingPath, DonePath, FailedPath })
            {
                // Испорченные записи удаляются.
                try { if (File.Exists(file) && e is JsonException) File.Delete(file); } catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Всё, что нужно рисованию, — под замком.</summary>
    public object Status()
    {
        lock (_gate)
            return new
            {
                current = Current ?? "dev",
                enabled = Enabled,
                state = _state,
                offer = _offer == null ? null
                    : new { version = _offer.Version, summary = _offer.Summary,
                            notes = _offer.Notes ?? Array.Empty<string>(),
                            important = _offer.Important, megabytes = Math.Round(_offer.Size / 1048576.0) },
                installed = _installed == null ? null
                    : new { version = _installed.Version, summary = _installed.Summary,
                            notes = _installed.Notes ?? Array.Empty<string>() },
                done = Math.Round(_done / 1048576.0),
                of = Math.Round(_total / 1048576.0),
                percent = _total > 0 ? (int)(_done * 100 / _total) : 0,
                error = _error,
                page = new Uri(_manifestUrl, "./").ToString(),
            };
    }

    /// <summary>Адрес с меткой времени — чтобы ответ не брался из кэша.</summary>
    private static Uri Fresh(Uri uri) =>
        new UriBuilder(uri) { Query = "t=" + DateTime.UtcNow.Ticks.ToString() }.Uri;

    /// <summary>
    /// Any read or parse error counts as not postponed, so the offer is shown.
    /// </summary>
    private bool Dismissed(string version)
    {
        try
        {
            if (!File.Exists(DismissedPath)) return false;
            var note = JsonSerializer.Deserialize<Dictionary<string, string>>(AtomicFile.ReadAllText(DismissedPath));
            // An offer is hidden only while the same version is due, and until the stored UTC
            // time; a different version is shown at once.
            return note != null && note.GetValueOrDefault("version") == version
                && DateTime.TryParse(note.GetValueOrDefault("until"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var until)
                && _now() < until;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    /// <summary>
    /// Спросить сайт: манифест по адресу <c>_manifestUrl</c> с подписью рядом (<c>.sig</c>, ECDSA
    /// P-256, SHA-256, base64 DER) проверяется ключом службы; манифест — объект «канал → версия».
    /// Новее текущей, не отложенная (важная — всегда) и не та, что не установилась, — предлагается.
    /// Сайт не ответил — <see cref="AskSoon"/>, чтобы спросить снова скоро.
    /// </summary>
    public async Task Check(CancellationToken cancel = default)
    {
        if (!Enabled) return;
        Answered = false;
        UpdateManifest? offer;
        try
        {
            // The client has no overall timeout (downloads are long), so the manifest gets its own.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(TimeSpan.FromSeconds(20));
            using var answer = await _http.GetAsync(Fresh(_manifestUrl), limit.Token);
            if (answer.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Forbidden)
            {
                // The site answered that it offers nothing.
                (Answered, AskSoon) = (true, false);
                offer = null;
            }
            else
            {
                answer.EnsureSuccessStatusCode();
                var body = await answer.Content.ReadAsByteArrayAsync(limit.Token);
                var sig = await _http.GetStringAsync(
                    Fresh(new Uri(_manifestUrl, Path.GetFileName(_manifestUrl.AbsolutePath) + ".sig")), limit.Token);
                (Answered, AskSoon) = (true, false);
                if (!LicenseService.Verify(_publicKey, body, sig))
                {
                    Console.WriteLine("Обновление: подпись манифеста не сходится — предложение не принято.");
                    return;
                }
                var channels = JsonSerializer.Deserialize<Dictionary<string, UpdateManifest>>(body,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                offer = channels?.GetValueOrDefault(_channel);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            // Only the caller's cancellation goes out; a timeout or a dead line is "no answer".
            if (cancel.IsCancellationRequested) throw;
            AskSoon = true;
            Console.WriteLine("Обновление: сайт не ответил (" + e.GetType().Name + ").");
            return;
        }

        lock (_gate)
        {
            // A running download, an install under way or the install message are left alone.
            if (_state is "downloading" or "installing" or "done") return;
            if (offer != null && Current != null && Newer(offer.Version, Current) && offer.Version != _failedVersion
                && (offer.Important || !Dismissed(offer.Version)))
            {
                _offer = offer;
                if (_state == "idle") _state = "available";
            }
            else if (_state == "available")
                (_state, _offer) = ("idle", null);
        }
    }

    /// <summary>
    /// Снова предложить версию, которая не скачалась или не установилась: запись о неудаче
    /// стирается, и сайт спрашивается заново.
    /// </summary>
    public async Task Retry()
    {
        lock (_gate)
        {
            if (_state == "failed")
            {
                try { File.Delete(FailedPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                (_failedVersion, _error) = (null, null);
                _state = _offer != null ? "available" : "idle";
            }
        }
        await Check();
    }

    /// <summary>
    /// Закрыть сообщение об установке или отложить предложенную версию на <see cref="RemindAfter"/>;
    /// важное обновление не откладывается.
    /// </summary>
    public void Dismiss()
    {
        lock (_gate)
        {
            if (_state == "done")
            {
                try { File.Delete(DonePath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                (_state, _installed) = ("idle", null);
                return;
            }
            // Important offers cannot be postponed, and nothing happens unless an offer is
            // currently available.
            if (_state != "available" || _offer == null || _offer.Important) return;
            Directory.CreateDirectory(_dir);
            AtomicFile.WriteText(DismissedPath, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["version"] = _offer.Version, ["until"] = (_now() + RemindAfter).ToString("O"),
            }));
            (_state, _offer) = ("idle", null);
        }
    }

    /// <summary>
    /// Начать скачивание предложенной версии в фоне.
    /// </summary>
    /// <returns><c>false</c>, если предлагать нечего.</returns>
    public bool Start()
    {
        UpdateManifest? offer;
        CancellationTokenSource? cancel;
        lock (_gate)
        {
            // A failed download can be retried with the same offer.
            if (!Enabled || _offer == null || _state is not ("available" or "failed")) return false;
            offer = _offer;
            cancel = _download = new();
            (_state, _done, _total, _error) = ("downloading", 0, offer.Size, null);
        }
        _ = Task.Run(() => Download(offer, cancel));
        return true;
    }

    /// <summary>Прервать идущее скачивание.</summary>
    public void Cancel() { lock (_gate) if (_state == "downloading") _download?.Cancel(); }

    /// <summary>Скачать файл, сверить размер и сумму и передать на установку.</summary>
    private async Task Download(UpdateManifest offer, CancellationTokenSource mine)
    {
        var cancel = mine.Token;
        var target = Path.Combine(_dir, offer.File);
        var part = target + ".part";
        bool writing = false;
        try
        {
            Directory.CreateDirectory(_dir);

            using (var answer = await _http.GetAsync(new Uri(_manifestUrl, offer.File), HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                answer.EnsureSuccessStatusCode();
                await using var whole = await answer.Content.ReadAsStreamAsync(cancel);

                // The flag is raised only around file creation and writes, so an IOException there
                // is reported as a disk problem rather than a lost connection.
                writing = true;
                await using var keep = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                writing = false;

                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1 << 16];
                long got = 0;
                // The clock restarts with every block (a slow line is not a frozen one), and no block
                // means the next read gives way on its own.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                while (true)
                {
                    // The linked source is re-armed before every read, so the 60-second limit
                    // applies per block rather than to the whole download; a slow but moving
                    // transfer never trips it, while a read that gets no data within that time is
                    // cancelled.
                    stall.CancelAfter(TimeSpan.FromSeconds(60));
                    var read = await whole.ReadAsync(buffer, stall.Token);
                    if (read == 0) break;

                    got += read;
                    // Checked as each block arrives, so a response longer than the declared size
                    // is stopped before the extra bytes are written to disk.
                    if (got > offer.Size)
                        throw new InvalidDataException("файл больше, чем сказано");
                    // Hashed and written from the same pass; proved before the file is allowed to stand on its own.
                    sha.AppendData(buffer, 0, read);
                    writing = true;
                    await keep.WriteAsync(buffer.AsMemory(0, read), cancel);
                    writing = false;
                    lock (_gate) _done = got;
                }
                await keep.FlushAsync(cancel);
                // Flushes to the device before the move, so the installer never finds a file whose
                // bytes are still only in the cache.
                keep.Flush(flushToDisk: true);
                if (got != offer.Size)
                    throw new InvalidDataException($"скачано {got} байт из {offer.Size}");
                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("сумма не сходится");
            }

            // A cancel that lands after the last block still stops the move and the install.
            cancel.ThrowIfCancellationRequested();
            AtomicFile.MoveIntoPlace(part, target);

            var pending = new PendingUpdate(offer.Version, target, offer.Sha256.ToUpperInvariant(),
                offer.Summary, offer.Notes);
            // The pending record is written only after the file is in place; on the next start
            // Resume compares its version with the running one to decide between done and failed.
            AtomicFile.WriteText(PendingPath, JsonSerializer.Serialize(pending), durable: true);

            lock (_gate)
            {
                // A newer Start replaces _download, so a download whose source is no longer
                // current leaves state alone and does not hand off to installation.
                if (!ReferenceEquals(_download, mine)) return;
                _state = "installing";
            }
            Console.WriteLine("Обновление: версия " + offer.Version + " скачана — установка.");
            Install?.Invoke();
        }
        catch (Exception e)
        {
            try { File.Delete(part); } catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { }
            // Read from the caller's token, not the stall source, so a read that timed out counts
            // as a failure and a user cancel returns the offer to "available".
            var stopped = cancel.IsCancellationRequested;
            Console.WriteLine("Обновление: " + (stopped ? "отменено" : "не скачалось — " + e.GetType().Name + ": " + e.Message) + ".");
            lock (_gate)
            {
                // Same rule on failure: only the download that is still current may change the
                // shown state or error.
                if (!ReferenceEquals(_download, mine)) return;
                if (stopped) { (_state, _error) = ("available", null); return; }
                (_state, _error) = ("failed", e switch
                {
                    InvalidDataException d => "Файл обновления повреждён (" + d.Message + ") — программа работает как раньше.",
                    UnauthorizedAccessException => "Не удалось записать файл обновления — программа работает как раньше.",
                    IOException when writing => "Не удалось записать файл обновления (места на диске?) — программа работает как раньше.",
                    _ => "Нет связи с сайтом — программа работает как раньше.",
                });
            }
        }
    }
}
