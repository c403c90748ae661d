/*
 * Keeps a JSON registry of licences in a config folder and publishes each licence as a signed file
 * through an upload delegate. Set, Republish, Revoke, Restore, Extend and PublishConfig hold the
 * _one semaphore for the whole operation, upload included, while _gate guards each
 * read-modify-write of the registry file. A change is saved to the registry first with a new Seq,
 * then signed with an ECDSA key from a PEM file and uploaded. Only after a successful upload is
 * Published set to that Seq.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web;

/// <summary>
/// Управление лицензиями: реестр лежит в закрытой папке, а каждая выдача подписывается
/// ключом и выкладывается на сайт вместе с подписью.
/// </summary>
public sealed class LicenseAdmin
{
    string _configDir;

    /// <summary>
    /// <c>_gate</c> — чтение и запись реестра; <c>_one</c> — одна операция за раз,
    /// вместе с выкладкой на сайт.
    /// </summary>
    readonly object _gate = new();
    readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// Injected clock, UTC by default; it feeds Created, the update time and the lower bound of
    /// Seq.
    /// </summary>
    readonly Func<DateTime> _now;
    /// <summary>
    /// Receives the file name, the exact bytes that were signed and the base64 signature; when none
    /// is given, uploads go through the yc command line.
    /// </summary>
    readonly Func<string, byte[], string, Task> _upload;

    public LicenseAdmin(string configDir, Func<string, byte[], string, Task>? upload = null, Func<DateTime>? now = null)
    {
        _configDir = configDir;
        _now = now ?? (static () => DateTime.UtcNow);
        _upload = upload ?? UploadWithYc;
    }

    string RegisterPath => Path.Combine(_configDir, "licenses.json");

    string KeyPath => Path.Combine(_configDir, "license-signing.pem");

    /// <summary>
    /// Only checks that the key file exists; Put reads it again on every publish.
    /// </summary>
    public bool Available => File.Exists(KeyPath);

    /// <summary>Реестр как лежит на диске, в порядке записи.</summary>
    public List<LicenseEntry> List()
    {
        // Monitor locks are reentrant, so SetOne and PublishOne can call this while already
        // holding _gate.
        lock (_gate)
            try
            {
                // A missing file gives an empty list, and so does a file containing JSON null.
                return File.Exists(RegisterPath) ? JsonSerializer.Deserialize<List<LicenseEntry>>(AtomicFile.ReadAllText(RegisterPath)) ?? [] : [];
            }
            catch (JsonException)
            {
                // Only JSON errors are rewrapped; I/O errors reach the caller unchanged.
                throw new InvalidDataException(RegisterPath + " повреждён — восстановите из копии.");
            }
    }

    /// <summary>Реестр — атомарно, с отступами.</summary>
    void Write(List<LicenseEntry> all) { Directory.CreateDirectory(_configDir); AtomicFile.WriteText(RegisterPath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }), true); }

    /// <summary>Выдать или поправить лицензию и сразу выложить её на сайт.</summary>
    public async Task<LicenseEntry> Set(string email, string? name, string? note, bool cme, DateOnly until, string? status = null)
    {
        email = email.Trim();
        // The only checks are an '@' and a maximum of 254 characters after trimming.
        if (!email.Contains('@') || email.Length > 254) throw new ArgumentException("Почта указана неверно.");
        // A null status means keep the previous status, or "active" for a new email.
        if (status is not (null or "active" or "revoked")) throw new ArgumentException("Неизвестный статус.");

        // The semaphore is held through the upload, so two calls never publish at the same time.
        await _one.WaitAsync();
        try { return await SetOne(email, name, note, cme, until, status); }
        finally { _one.Release(); }
    }

    async Task<LicenseEntry> SetOne(string email, string? name, string? note, bool cme, DateOnly until, string? status)
    {
        LicenseEntry e;
        List<LicenseEntry> all;
        lock (_gate)
        {
            all = List();
            // Emails are matched case-insensitively, and a stored entry keeps its original casing
            // (see Email in the next record).
            var prev = all.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
            var now = _now();

            // Серия растёт строго и не отстаёт от текущего времени в секундах.
            var seq = Math.Max((prev?.Seq ?? 0) + 1, now.Ticks / TimeSpan.TicksPerSecond);

            // Published is carried over from the previous entry, so until PublishOne succeeds it
            // lags behind the new Seq, which marks the entry as not yet published.
            e = new LicenseEntry(prev?.Email ?? email, name ?? prev?.Name, note ?? prev?.Note, cme, until.ToString("yyyy-MM-dd"), status ?? prev?.Status ?? "active", seq, prev?.Created ?? now, now, prev?.Published);
            // Every case-insensitive match is removed and the new entry is appended, so a changed
            // licence moves to the end of the list.
            all.RemoveAll(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
            all.Add(e);
            Write(all);
        }

        // An await cannot sit inside a lock, so the upload runs after the registry is saved. If
        // the upload throws, the saved entry keeps its old Published value.
        return await PublishOne(e);
    }

    /// <summary>Выложить одну запись и отметить её в реестре как опубликованную.</summary>
    async Task<LicenseEntry> PublishOne(LicenseEntry entry)
    {
        await Publish(entry);

        lock (_gate)
        {
            var all = List();
            // Matching on Seq as well as email means a newer entry for the same email is never
            // marked with an older publish.
            var i = all.FindIndex(x => string.Equals(x.Email, entry.Email, StringComparison.OrdinalIgnoreCase) && x.Seq == entry.Seq);
            if (i < 0) return entry;    // кто-то уже продлил дальше, и это теперь не наша запись
            all[i] = all[i] with { Published = entry.Seq };
            Write(all);
            return all[i];
        }
    }

    /// <summary>Выложить запись заново, не меняя её.</summary>
    public async Task<LicenseEntry> Republish(string email)
    {
        await _one.WaitAsync();
        // Publishes the stored entry as it is, with the same Seq, and marks it as published.
        try { return await PublishOne(List().FirstOrDefault(x => string.Equals(x.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
                                      ?? throw new ArgumentException("Такой лицензии нет.")); }
        finally { _one.Release(); }
    }

    /// <summary>Отозвать лицензию.</summary>
    public Task<LicenseEntry> Revoke(string email) => Change(email, static e => e with { Status = "revoked" });

    /// <summary>Вернуть отозванную лицензию, не трогая срок.</summary>
    public Task<LicenseEntry> Restore(string email) => Change(email, static e => e with { Status = "active" });

    /// <summary>
    /// Only Until changes; status, name and note are kept by Change.
    /// </summary>
    public Task<LicenseEntry> Extend(string email, DateOnly until) => Change(email, e => e with { Until = until.ToString("yyyy-MM-dd") });

    async Task<LicenseEntry> Change(string email, Func<LicenseEntry, LicenseEntry> how)
    {
        // SemaphoreSlim is not reentrant, so Change calls SetOne directly; calling Set here would
        // wait forever on _one.
        await _one.WaitAsync();
        try
        {
            var e = List().FirstOrDefault(x => string.Equals(x.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("Такой лицензии нет.");
            var n = how(e);
            // Going through SetOne gives every revoke, restore or extension a fresh Seq. This path
            // skips Set's email and status checks.
            return await SetOne(n.Email, n.Name, n.Note, n.Cme, DateOnly.ParseExact(n.Until, "yyyy-MM-dd"), n.Status);
        }
        finally { _one.Release(); }
    }

    string ConfigPath => Path.Combine(_configDir, "licenses-config.json");

    /// <summary>То, что сейчас отдают страницам сайта, или пусто.</summary>
    public LicenseConfig Config()
    {
        try
        {
            // Unlike List, a damaged or null config file reads as all-null contacts instead of
            // throwing.
            return File.Exists(ConfigPath) ? JsonSerializer.Deserialize<LicenseConfig>(AtomicFile.ReadAllText(ConfigPath)) ?? new(null, null, null) : new(null, null, null);
        }
        catch (JsonException) { return new(null, null, null); }
    }

    /// <summary>Проверить контакты поддержки, выложить их на сайт и сохранить у себя.</summary>
    public async Task<LicenseConfig> PublishConfig(LicenseConfig config)
    {
        var tg = NullIfBlank(config.SupportTelegram)?.Replace("https://t.me/", "").Replace("t.me/", "").TrimStart('@');
        if (tg is not null && !Regex.IsMatch(tg, "^[A-Za-z0-9_]{4,32}$")) throw new ArgumentException("Telegram указан неверно.");

        var mail = NullIfBlank(config.SupportEmail);
        if (mail is not null && !mail.Contains('@')) throw new ArgumentException("Почта поддержки указана неверно.");

        var form = NullIfBlank(config.RequestForm);
        // The check is an ordinal, case-sensitive prefix test.
        if (form is not null && !form.StartsWith("https://", StringComparison.Ordinal)) throw new ArgumentException("Ссылка на форму должна начинаться с https://.");

        var clean = new LicenseConfig(mail, tg, form);

        // Под той же защёлкой, что и публикация лицензий: две одновременные правки
        // контактов не ложатся вперемешку.
        await _one.WaitAsync();
        try
        {
            // The upload comes first, so a failed upload leaves the local copy, and therefore
            // Config(), unchanged.
            await Put("config.json", JsonSerializer.SerializeToUtf8Bytes(clean));
            Directory.CreateDirectory(_configDir);
            AtomicFile.WriteText(ConfigPath, JsonSerializer.Serialize(clean), true);
            return clean;
        }
        finally { _one.Release(); }
    }

    /// <summary>Лицензионный файл публикуется ровно в том виде, в каком подписан.</summary>
    Task Publish(LicenseEntry e) => Put(LicenseService.IdOf(e.Email) + ".json", JsonSerializer.SerializeToUtf8Bytes(new LicenseFile(LicenseService.IdOf(e.Email), e.Status, e.Until, e.Cme, e.Seq)));

    /// <summary>Подписать тело ключом ECDSA (SHA-256) и выложить вместе с подписью.</summary>
    async Task Put(string name, byte[] body)
    {
        // File.ReadAllText throws when the key file is missing; Available is the way to check
        // beforehand.
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(KeyPath));
        // The signature is DER-encoded, not the fixed-length r||s form, and it is sent
        // base64-encoded.
        var sig = Convert.ToBase64String(key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        await _upload(name, body, sig);
    }

    /// <summary>
    /// Выкладка через yc: сначала подпись, потом документ, затем очистка кэша CDN
    /// с повторами.
    /// </summary>
    static async Task UploadWithYc(string name, byte[] body, string sig)
    {
        // A fresh directory per call keeps body and signature files of different uploads apart.
        var dir = Path.Combine(Path.GetTempPath(), "zt-lic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "b"), body);
            File.WriteAllText(Path.Combine(dir, "s"), sig);

            // The object keys are "licenses/" plus the name, and the signature adds ".sig", so
            // "x.json" goes with "x.json.sig". Both are marked no-cache.
            await Yc("storage", "s3api", "put-object", "--bucket", "lorroza.pro", "--key", $"licenses/{name}.sig", "--body", Path.Combine(dir, "s"), "--content-type", "text/plain", "--cache-control", "no-cache");
            await Yc("storage", "s3api", "put-object", "--bucket", "lorroza.pro", "--key", $"licenses/{name}", "--body", Path.Combine(dir, "b"), "--content-type", "application/json", "--cache-control", "no-cache");

            // Only the purge is retried: up to six attempts 20 seconds apart. On the sixth failure
            // the filter q < 5 is false and the exception propagates, after the objects have
            // already been uploaded.
            for (var q = 0; q < 6; q++)
                try { await Yc("cdn", "cache", "purge", "--resource-id", "YOUR_CDN_RESOURCE_ID", "--path", $"/licenses/{name},/licenses/{name}.sig"); return; }
                catch (InvalidOperationException) when (q < 5) { await Task.Delay(TimeSpan.FromSeconds(20)); }
        }
        finally { try { Directory.Delete(dir, recursive: true); } catch (IOException) { } }
    }

    static async Task Yc(params string[] args)
    {
        // Fixed install paths are tried in order; otherwise "yc" is resolved through PATH.
        var yc = new[] { "/opt/homebrew/bin/yc", "/usr/local/bin/yc", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "yandex-cloud", "bin", "yc") }
                 .FirstOrDefault(File.Exists) ?? "yc";

        var p = new ProcessStartInfo(yc) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) p.ArgumentList.Add(a);
        // The variable is set only in the child process environment.
        p.Environment["YC_CLI_INITIALIZATION_SILENCE"] = "true";

        // Every failure in Yc, including this one, is an InvalidOperationException, which the
        // purge retry loop relies on to catch it.
        using var proc = Process.Start(p) ?? throw new InvalidOperationException("yc не запустился");

        // Оба потока читаются сразу, чтобы процесс не встал на заполненной трубе.
        var output = proc.StandardOutput.ReadToEndAsync();
        var error = proc.StandardError.ReadToEndAsync();

        // On timeout the whole process tree is killed, and the resulting InvalidOperationException
        // is retried by the purge loop like any other failure.
        using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try { await proc.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }    // уже ушло — не наш сбой
            throw new InvalidOperationException("Не удалось выложить на сайт: yc не ответил за 2 минуты.");
        }

        // Standard output is drained and discarded; only standard error goes into the failure
        // message.
        await output;
        var e = await error;

        if (proc.ExitCode != 0) throw new InvalidOperationException("Не удалось выложить на сайт: " + e.Trim());
    }

    /// <summary>
    /// Returns the trimmed string, or null for null, empty or whitespace-only input.
    /// </summary>
    internal static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>Файл лицензии — ровно то, что подписано.</summary>
public sealed record LicenseFile(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("until")] string Until,
    [property: System.Text.Json.Serialization.JsonPropertyName("cme")] bool Cme,
    [property: System.Text.Json.Serialization.JsonPropertyName("seq")] long Seq);

/// <summary>Контакты поддержки для страниц сайта; публикуются с подписью рядом с лицензиями.</summary>
public sealed record LicenseConfig(
    [property: System.Text.Json.Serialization.JsonPropertyName("supportEmail")] string? SupportEmail,
    [property: System.Text.Json.Serialization.JsonPropertyName("supportTelegram")] string? SupportTelegram,
    [property: System.Text.Json.Serialization.JsonPropertyName("requestForm")] string? RequestForm);

/// <summary>
/// System.Text.Json writes Since as an ISO 8601 string under the lower-case name "since".
/// </summary>
public sealed record LicenseAccount(
    [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("since")] DateTime Since);
