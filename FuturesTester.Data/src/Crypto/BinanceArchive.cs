/*
 * Downloads files from the Binance public data archive. Objects and folders are listed through the
 * S3 bucket's XML listing. For each file, the key's .CHECKSUM is fetched first, then the file is
 * streamed into a .part file, resuming with a Range request when one exists, and its SHA-256 is
 * checked before it is moved into place. Network calls share one retry policy: Transient,
 * HttpRequestException and IOException failures are retried with pauses computed by
 * ArchiveOptions, while Permanent errors end the call at once. DownloadAsync reports network
 * outcomes as a DownloadResult instead of throwing.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Xml.Linq;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/// <summary>
/// Надежность чтения архива: S3-листинг, загрузка с .CHECKSUM, SHA-256,
/// атомарная запись, дозагрузка по Range, повторы с паузой.
/// </summary>
public sealed class BinanceArchive
{
    /// <summary>
    /// Listing elements live in this XML namespace, so every Element lookup must be qualified with
    /// it or it returns null.
    /// </summary>
    private static readonly XNamespace S3 = "http://s3.amazonaws.com/doc/2006-03-01/";

    /// <summary>
    /// Listing goes to the bucket's S3 endpoint, while FileUrl serves file bodies with the key
    /// appended directly.
    /// </summary>
    public const string ListUrl = "https://s3-ap-northeast-1.amazonaws.com/data.binance.vision";
    public const string FileUrl = "https://data.binance.vision/";

    private readonly HttpClient _http;
    private readonly ArchiveOptions _options;

    public BinanceArchive(HttpClient http, ArchiveOptions? options = null)
    {
        _http = http;
        _options = options ?? new ArchiveOptions();
    }

    /// <summary>полный листинг префикса (до 1000 записей за запрос, маркерная пагинация)</summary>
    public async Task<IReadOnlyList<ArchiveObject>> ListAsync(string prefix, CancellationToken ct = default)
    {
        var all = new List<ArchiveObject>();
        string marker = "";
        while (true)
        {
            string url = $"{ListUrl}?prefix={Uri.EscapeDataString(prefix)}&marker={Uri.EscapeDataString(marker)}";
            // The listing checks the status itself instead of calling Classify, so any
            // unsuccessful status, including 403 or 404, is retried up to MaxAttempts.
            var doc = XDocument.Parse(await WithRetries(url, async attempt =>
            {
                using var r = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct);
                if (!r.IsSuccessStatusCode) throw new Transient((int)r.StatusCode, RetryAfter(r), $"listing answered {(int)r.StatusCode}");
                return await r.Content.ReadAsStringAsync(ct);
            }, ct));
            var root = doc.Root ?? throw new InvalidDataException("empty listing");

            // A missing Size becomes -1, and ETag quotes are stripped.
            var batch = root.Elements(S3 + "Contents").Select(c => new ArchiveObject(
                (string?)c.Element(S3 + "Key") ?? throw new InvalidDataException("listing without a key"),
                DateTime.Parse((string?)c.Element(S3 + "LastModified") ?? "",
                    null, System.Globalization.DateTimeStyles.AdjustToUniversal),
                ((string?)c.Element(S3 + "ETag") ?? "").Trim('"'),
                long.Parse((string?)c.Element(S3 + "Size") ?? "-1"))).ToList();
            // .CHECKSUM entries are left out of the result but stay in batch, so the marker below
            // still comes from the page's last raw key.
            all.AddRange(batch.Where(p => !p.Key.EndsWith(".CHECKSUM", StringComparison.Ordinal)));

            bool truncated = string.Equals((string?)root.Element(S3 + "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase);
            if (!truncated) return all;
            // A truncated page with no entries would repeat the same marker forever.
            if (batch.Count == 0) throw new InvalidDataException("listing of " + prefix + " says «more» but gave nothing");
            // The next request starts strictly after this key.
            marker = batch[^1].Key;
        }
    }

    /// <summary>
    /// Префиксы первого уровня под <paramref name="prefix"/> — «подкаталоги» с разделителем.
    /// Возвращаются только имена каталогов, без самого префикса и завершающего «/».
    /// </summary>
    public async Task<IReadOnlyList<string>> ListFoldersAsync(string prefix, CancellationToken ct = default)
    {
        // The trailing slash lets each folder name be cut right after the prefix.
        if (!prefix.EndsWith('/')) throw new ArgumentException("a folder prefix ends with /", nameof(prefix));
        var all = new List<string>();
        string marker = "";
        while (true)
        {
            // delimiter=%2F is an encoded "/", which makes S3 group deeper keys into
            // CommonPrefixes entries.
            string url = $"{ListUrl}?prefix={Uri.EscapeDataString(prefix)}&delimiter=%2F&marker={Uri.EscapeDataString(marker)}";
            var text = await GetTextAsync(url, ct);
            var doc = XDocument.Parse(text);
            var root = doc.Root ?? throw new InvalidDataException("empty listing");

            foreach (var commonPrefix in root.Elements(S3 + "CommonPrefixes").Select(c => (string?)c.Element(S3 + "Prefix")))
            {
                // Each entry must extend the prefix by at least one character plus "/"; for prefix
                // "data/futures/", "data/futures/um/" yields "um".
                if (commonPrefix is null || !commonPrefix.StartsWith(prefix, StringComparison.Ordinal)
                                         || !commonPrefix.EndsWith('/') || commonPrefix.Length <= prefix.Length + 1)
                    throw new InvalidDataException($"listing of {prefix}: a folder «{commonPrefix}»");
                all.Add(commonPrefix[prefix.Length..^1]);
            }
            bool truncated = string.Equals((string?)root.Element(S3 + "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase);
            if (!truncated) return all;
            // маркер, который не продвигает страницу, — бесконечное «ещё»
            var nextMarker = (string?)root.Element(S3 + "NextMarker");
            // NextMarker is compared with Utf8Order because S3 pages in UTF-8 byte order.
            if (string.IsNullOrEmpty(nextMarker) || Utf8Order(nextMarker, marker) <= 0)
                throw new InvalidDataException("listing of " + prefix + " says «more» but not from where");
            marker = nextMarker;
        }
    }

    /// <summary>
    /// Порядок S3 — лексикографический по байтам ключа в UTF‑8; ordinal-сравнение строк .NET
    /// (по UTF‑16) расходится с ним для символов вне базовой плоскости.
    /// </summary>
    public static int Utf8Order(string a, string b) =>
        System.Text.Encoding.UTF8.GetBytes(a).AsSpan().SequenceCompareTo(System.Text.Encoding.UTF8.GetBytes(b));

    /// <summary>короткий текстовый файл (.CHECKSUM) целиком, с теми же повторами</summary>
    public Task<string> GetTextAsync(string url, CancellationToken ct = default) =>
        WithRetries(url, async attempt =>
        {
            // Classify makes 4xx statuses other than 408 and 429 Permanent, which WithRetries does
            // not catch, so they reach the caller at once.
            using var r = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct);
            if (!r.IsSuccessStatusCode) throw Classify(r, url);
            return await r.Content.ReadAsStringAsync(ct);
        }, ct);

    /// <summary>
    /// Файл ключа с настоящей проверкой (SHA‑256 сверен с .CHECKSUM), атомарно.
    /// Дозагрузка: если в {target}.part уже что-то есть, запрашивается остаток по Range;
    /// пришел полный файл — он пишется заново и проходит проверку; сервер ответил 416
    /// — .part сбрасывается и качается с нуля.
    /// </summary>
    public async Task<DownloadResult> DownloadAsync(string key, string target, CancellationToken ct = default)
    {
        // attempts holds the highest attempt number reached in either phase and is reported in
        // every result.
        int attempts = 0;
        string? expected;
        try
        {
            // A null result means the .CHECKSUM answered 404, and it decides the outcome of a
            // later 404 or 200 for the file itself.
            expected = await WithRetries(FileUrl + key + ".CHECKSUM", async attempt =>
            {
                attempts = Math.Max(attempts, attempt);
                using var r = await _http.GetAsync(FileUrl + key + ".CHECKSUM", ct);
                if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return null; // сверить нечем
                if (!r.IsSuccessStatusCode) throw Classify(r, "checksum");
                return ParseChecksum(await r.Content.ReadAsStringAsync(ct), key);
            }, ct);
        }
        catch (Exception ex) when (ex is Transient or InvalidDataException or Permanent)
        {
            // Cancellation through ct is not caught here and propagates to the caller.
            return new DownloadResult(DownloadStatus.Failed, key, null, null, 0, null, attempts, ex.Message);
        }

        string part = target + ".part";
        // GetFullPath guarantees a directory name even for a bare relative file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        string? etag = null;
        // The loop retries on its own instead of using WithRetries, because each attempt must
        // re-read how much of .part is already on disk.
        for (int attempt = 1; attempt <= _options.MaxAttempts; attempt++)
        {
            attempts = Math.Max(attempts, attempt);
            try
            {
                // With 1000 bytes already saved, the request asks for "bytes=1000-".
                long had = File.Exists(part) ? new FileInfo(part).Length : 0;
                using var req = new HttpRequestMessage(HttpMethod.Get, FileUrl + key);
                if (had > 0) req.Headers.Range = new RangeHeaderValue(had, null);

                using var r = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // ключа нет в архиве; неполное .part — мусор
                    TryDelete(part);
                    // A missing file is NotInArchive only when its checksum is missing too.
                    return expected is null
                        ? new DownloadResult(DownloadStatus.NotInArchive, key, null, null, 0, null, attempts, null)
                        : new DownloadResult(DownloadStatus.Failed, key, null, null, 0, null, attempts, "checksum exists but the file does not");
                }
                // A 416 usually means .part is already as long as the file or longer; deleting it
                // makes the next attempt start from zero.
                if (r.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    TryDelete(part);
                    throw new Transient(416, null, "range not satisfiable, restarting");
                }
                if (!r.IsSuccessStatusCode) throw Classify(r, "file");
                // The file is not written when there is nothing to check it against.
                if (expected is null) return new DownloadResult(DownloadStatus.Failed, key, null, null, 0, null, attempts,
                    "the file exists but its .CHECKSUM does not");

                // A 200 to a Range request means the server sent the whole file, so .part is
                // recreated instead of appended to.
                bool resumed = r.StatusCode == System.Net.HttpStatusCode.PartialContent;
                // An ETag from an earlier attempt is kept if this response carries none.
                etag = r.Headers.ETag?.Tag.Trim('"') ?? etag;

                // 206 — остаток к .part; 200 — весь файл с начала (сервер не отдал диапазон)
                using (var output = new FileStream(part,
                    resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                await using (var input = await r.Content.ReadAsStreamAsync(ct))
                    await CopyWithReadTimeout(input, output, ct);

                // The hash covers the whole .part, so resumed bytes are checked together with the
                // earlier ones, and a mismatch discards everything.
                string actual = await Sha256Of(part, ct);
                if (actual != expected)
                {
                    TryDelete(part);
                    throw new Transient(0, null, $"SHA-256 {actual[..12]}… ≠ .CHECKSUM {expected[..12]}…");
                }

                // проверенный файл ставится на место атомарно
                AtomicFile.MoveIntoPlace(part, target);
                // The length is read from the target after the move.
                return new DownloadResult(DownloadStatus.Ok, key, target, actual,
                    new FileInfo(target).Length, etag, attempts, null);
            }
            catch (Permanent ex)
            {
                // Permanent errors end without retrying, and any .part stays for a later call.
                return new DownloadResult(DownloadStatus.Failed, key, null, null, 0, etag, attempts, ex.Message);
            }
            catch (Exception ex) when (IsTransient(ex, ct))
            {
                // The last attempt returns Failed instead of pausing.
                if (attempt == _options.MaxAttempts)
                    return new DownloadResult(DownloadStatus.Failed, key, null, null, 0, etag, attempts, Describe(ex));
                await Pause(attempt, (ex as Transient)?.RetryAfter, ct);
            }
        }
        // Reached only when MaxAttempts is below 1.
        return new DownloadResult(DownloadStatus.Failed, key, null, null, 0, etag, attempts, "no attempts");
    }

    /// <summary>
    /// A new linked token is made for each read, so ReadTimeoutSeconds limits the wait for each
    /// chunk, not the whole download.
    /// </summary>
    private async Task CopyWithReadTimeout(Stream input, Stream output, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
            read.CancelAfter(TimeSpan.FromSeconds(_options.ReadTimeoutSeconds));
            int n;
            // A timeout from the linked source becomes Transient, while cancellation by the
            // caller's ct propagates unchanged.
            try { n = await input.ReadAsync(buffer, read.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new Transient(0, null, $"no data for {_options.ReadTimeoutSeconds:0} s"); // зависание сервера — к повтору
            }
            // A read of zero bytes marks the end of the body.
            if (n == 0) return;
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
        }
    }

    /// <summary>
    /// Контрольная сумма архива: две лексемы — hex SHA-256 и <b>имя файла</b>.
    /// Имя обязано совпасть с именем ключа.
    /// </summary>
    public static string ParseChecksum(string text, string key)
    {
        // The text splits on any whitespace; for key "data/x/BTCUSDT-1m.zip" the second token must
        // be "BTCUSDT-1m.zip", and a key without "/" is used whole.
        var parts = text.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string name = key[(key.LastIndexOf('/') + 1)..];
        if (parts.Length != 2 || parts[0].Length != 64 || !parts[0].All(Uri.IsHexDigit) || parts[1] != name)
            throw new InvalidDataException($"unreadable .CHECKSUM of {name}: «{text.Trim()}»");
        // Lowercase matches the output of Sha256Of, so the two compare with plain equality.
        return parts[0].ToLowerInvariant();
    }

    public static async Task<string> Sha256Of(string path, CancellationToken ct = default)
    {
        await using var f = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(f, ct);
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // --- повторы ---

    private async Task<T> WithRetries<T>(string what, Func<int, Task<T>> run, CancellationToken ct)
    {
        // run receives the attempt number, starting at 1.
        for (int attempt = 1; ; attempt++)
        {
            try { return await run(attempt); }
            catch (Exception ex) when (IsTransient(ex, ct) && attempt < _options.MaxAttempts)
            {
                // The pause honours a Retry-After delta when the failure carried one.
                await Pause(attempt, (ex as Transient)?.RetryAfter, ct);
            }
            catch (Exception ex) when (IsTransient(ex, ct))
            {
                // Exhausted transient failures are rethrown as one Transient that names the target
                // and the attempt count. Other exceptions, such as Permanent, InvalidDataException
                // or caller cancellation, pass through untouched.
                throw new Transient(0, null, $"{what}: {Describe(ex)} after {attempt} attempts");
            }
        }
    }

    /// <summary>
    /// ArchiveOptions.Delay, when set, replaces Task.Delay, and PauseBefore turns the attempt and
    /// Retry-After into the wait.
    /// </summary>
    private Task Pause(int attempt, TimeSpan? retryAfter, CancellationToken ct) =>
        (_options.Delay ?? Task.Delay)(_options.PauseBefore(attempt, retryAfter), ct);

    /// <summary>
    /// TaskCanceledException counts as transient only when the caller did not cancel, as with an
    /// HttpClient timeout.
    /// </summary>
    private static bool IsTransient(Exception e, CancellationToken ct) =>
        e is Transient or HttpRequestException or IOException || e is TaskCanceledException && !ct.IsCancellationRequested;

    private static Exception Classify(HttpResponseMessage r, string what)
    {
        int code = (int)r.StatusCode;
        // 404 becomes Permanent, while 408, 429 and every code of 500 or above become Transient,
        // for example 503 with its Retry-After.
        if (code < 500 && code != 429 && code != 408) return new Permanent($"{what} answered {code}");
        return new Transient(code, RetryAfter(r), $"{what} answered {code}");
    }

    /// <summary>
    /// Only the delta form of Retry-After is used; the date form yields null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage r) => r.Headers.RetryAfter?.Delta;

    /// <summary>
    /// Transient messages are already formatted, and other exceptions get their type name in front.
    /// </summary>
    private static string Describe(Exception e) => e is Transient t ? t.Message : e.GetType().Name + ": " + e.Message;

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed.
        try { File.Delete(path); } catch (IOException) { }
    }

    /// <summary>
    /// Code is the HTTP status, or 0 when there is no response behind the failure, such as a
    /// checksum mismatch or a read stall.
    /// </summary>
    private sealed class Transient(int code, TimeSpan? retryAfter, string message) : Exception(message)
    {
        public int Code { get; } = code;
        public TimeSpan? RetryAfter { get; } = retryAfter;
    }

    /// <summary>
    /// Never retried; it ends the operation at the first occurrence.
    /// </summary>
    private sealed class Permanent(string message) : Exception(message);
}
