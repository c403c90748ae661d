using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web;

/// <summary>
/// Who may use the program, answered by the licences site.
///
/// Who you are: an e-mail address, turned into an ID with <see cref="IdOf"/>. The site
/// names its licence files by that ID. Gmail ignores dots, case and '+tag', so those
/// spellings count as one account.
///
/// What you may do: a licence written and signed by the site. Only the site's key can
/// sign one; this program only checks the signature.
///
/// How long: the site's clock decides. This computer's tick count only measures how
/// long it has been since the last answer.
///
/// With <see cref="Enabled"/> off nothing is checked and the program opens straight away.
/// While the licence says no, only the routes in <see cref="Open"/> stay reachable.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Where the licences site lives — the folder that holds <c>{id}.json</c>,
    /// <c>config.json</c> and their <c>.sig</c> files.
    /// </summary>
    public static readonly Uri DefaultBase = new("https://lorroza.example/licenses/");

    /// <summary>How long an answer from the site stays good without a new one.</summary>
    public static readonly TimeSpan Offline = TimeSpan.FromDays(30);

    /// <summary>The site's public key; every licence and config file is checked against it.</summary>
    public const string OwnerKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAERIq2sIjA5okuVwwocojWOH+2Uehh\n" +
        "pmhw41sp+H0GIdvBKIi74KG7B0c2ZB7+X0qVINmwcZuBeDDvWn7bP7dtTg==\n" +
        "-----END PUBLIC KEY-----";
    private readonly string _dir;
    private readonly Uri _base;
    private readonly HttpClient _http;
    private readonly string _publicKey;
    private readonly Func<DateTime> _now;
    private readonly Func<long> _ticks;

    private LicenseAccount? _account;
    private LicenseFile? _license;
    private LicenseConfig? _config;
    private DateTime _lastOk;          // UTC, the site's clock
    private long? _anchorTicks;        // our ticks when that answer came; null until an answer came in this run
    private readonly LicenseSeal _seal;

    private string? _body;             // exactly what was signed, base64 — stored, never re-serialised
    private string? _sig;

    private readonly object _gate = new();

    public LicenseService(string home, bool enabled, Uri? baseUrl = null,
        HttpMessageHandler? handler = null, string? publicKey = null,
        Func<DateTime>? now = null, Func<long>? ticks = null, LicenseSeal? seal = null)
    {
        _seal = seal ?? LicenseSeal.ForThisComputer;
        _dir = Path.Combine(home, "license");
        Enabled = enabled;
        _base = baseUrl ?? DefaultBase;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(20);
        // 1 << 20 is 1 MiB; a larger licence or config reply fails as an HttpRequestException.
        _http.MaxResponseContentBufferSize = 1 << 20;
        // PEM. Tests pass their own key; everywhere else it is the site's.
        _publicKey = publicKey ?? OwnerKey;
        _now = now ?? (() => DateTime.UtcNow);
        _ticks = ticks ?? (() => Environment.TickCount64);
        // With the check switched off nothing is read, so nothing stored can close the program.
        if (Enabled) Load();
    }

    /// <summary>Whether the site's word counts at all.</summary>
    public bool Enabled { get; }

    private string AccountPath => Path.Combine(_dir, "account.json");
    private string StatePath => Path.Combine(_dir, "state.json");

    /// <summary>
    /// The account ID: SHA256 of the address in its canonical form, in lowercase hex.
    /// The site uses it as the name of the account's licence file.
    /// </summary>
    public static string IdOf(string email)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(email))))
           .ToLowerInvariant();

    /// <summary>
    /// Gmail ignores dots, case, and everything after '+' in a local part, so such
    /// spellings are one account written several ways, and must give one ID.
    /// Other providers may treat those characters as meaningful, so for them the
    /// address is only trimmed and lowercased: @gmail.com and @googlemail.com and
    /// no others are folded.
    /// </summary>
    public static string Canonical(string email)
    {
        var trimmed = email.Trim().ToLowerInvariant();
        var at = trimmed.LastIndexOf('@');
        // A leading '@' or no '@' at all means there is nothing to fold. LastIndexOf takes the
        // final '@' as the domain separator.
        if (at <= 0) return trimmed;                       // not an address; IdOf just hashes it
        var local = trimmed[..at];
        var domain = trimmed[(at + 1)..];
        if (domain is not ("gmail.com" or "googlemail.com")) return trimmed;
        var plus = local.IndexOf('+');
        if (plus >= 0) local = local[..plus];              // name+tag@gmail.com is name@gmail.com
        return local.Replace(".", "") + "@gmail.com";
    }

    // ------------------------------------------------------------- state on disk

    private void Load()
    {
        try
        {
            var raw = Read(AccountPath);
            if (raw is not null && JsonSerializer.Deserialize<LicenseAccount>(raw) is { Email.Length: > 0 } a)
                _account = a;

            // Without an account, any state file left on disk is ignored.
            if (_account is null) return;                  // a licence cannot exist without who it is for
            if (Read(StatePath) is not { } s || JsonSerializer.Deserialize<Saved>(s) is not { } saved)
                return;
            _config = saved.Config;
            _lastOk = saved.LastOk;
            // The licence is exactly what the site signed — or nothing. A body that no
            // longer checks out (edited, truncated, or signed by anyone but the site) is
            // dropped rather than trusted, so a bad file reads as "no licence".
            if (saved.LicenseBody is { } b && saved.LicenseSig is { } g && _account is not null
                && Verify(Convert.FromBase64String(b), g)
                && JsonSerializer.Deserialize<LicenseFile>(Convert.FromBase64String(b)) is { } l
                && l.Id == IdOf(_account.Email))                // the right file for this address
            {
                _license = l; _body = b; _sig = g;
            }
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            // A damaged or unreadable file reads as "no account, no licence" and the next
            // check asks again.
        }
    }

    // The file holds the site's own signed bytes, so writing it back as plain JSON
    // would break the signature.
    private sealed record Saved(string? LicenseBody, string? LicenseSig, LicenseConfig? Config, DateTime LastOk);

    private string? Read(string path)
    {
        if (!File.Exists(path)) return null;
        return _seal.Open(AtomicFile.ReadAllText(path));
    }

    private void Write(string path, string json)
    {
        Directory.CreateDirectory(_dir);
        AtomicFile.WriteText(path, _seal.Seal(json));
    }

    private void Save()
        => Write(StatePath, JsonSerializer.Serialize(
            new Saved(_body, _sig, _config, _lastOk)));

    /// <summary>
    /// With an answer from the site in this run, the time is the site's clock plus the milliseconds
    /// our tick count has run since, so changing this computer's clock has no effect. For example,
    /// an answer dated 10:00:00 and 90,000 ticks later gives 10:01:30. Math.Max keeps a tick count
    /// that steps back from moving the time before the answer. Before any answer in this run, the
    /// local clock is used.
    /// </summary>
    private DateTime Now()
        => _anchorTicks is { } a ? _lastOk + TimeSpan.FromMilliseconds(Math.Max(0, _ticks() - a)) : _now();

    private void Answered(DateTime serverTime)
    {
        _lastOk      = serverTime;
        // Taken right after the site's time is stored, so the two always describe the same moment.
        // Every caller holds _gate.
        _anchorTicks = _ticks();
    }

    /// <summary>The site's own key. Without this a licence file could be forged or replaced in transit.</summary>
    private bool Verify(byte[] body, string signature) => Verify(_publicKey, body, signature);

    /// <summary>A body signed with the key's pair (ECDSA, SHA-256, base64 DER); the update manifest is checked the same way.</summary>
    internal static bool Verify(string publicKey, byte[] body, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKey);
            return ecdsa.VerifyData(body, Convert.FromBase64String(signature.Trim()),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------- the answer

    /// <summary>What this computer ought to show. Computed, never stored, so it cannot be stale.</summary>
    public string State
    {
        get
        {
            lock (_gate)
            {
                if (!Enabled) return "active";             // check switched off: nothing to buy, nothing runs out
                if (_account is null) return "signed-out";
                if (_license is null) return "pending";    // signed in, not yet licensed by the site
                // Read once, so the date test and the offline test see the same instant.
                var now = Now();
                if (_license.Status == "revoked") return "revoked";
                // Compared as a UTC date, so the same answer in every time zone.
                if (!DateOnly.TryParseExact(_license.Until, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)
                    || DateOnly.FromDateTime(now) > until)
                    return "expired";
                // The one-day slack in the second test lets this computer's clock run somewhat
                // behind _lastOk, such as after a reload, before the licence reads as offline.
                if (now - _lastOk > Offline || now < _lastOk - TimeSpan.FromDays(1))
                    return "offline";                      // too long unverified, or the clock has gone backwards
                return "active";
            }
        }
    }

    /// <summary>Whether the licence allows CME and is active; always true with the check switched off.</summary>
    public bool Cme
    {
        // The lock is re-entrant, so reading State inside it is allowed.
        get { lock (_gate) return !Enabled || (_license?.Cme == true && State == "active"); }
    }

    /// <summary>
    /// What the licence screen shows — including the contact details and the request
    /// form the site publishes in its own config, read from there and nowhere else.
    /// </summary>
    public object Status()
    {
        // State is read before the lock, so the state and the fields below can come from two
        // moments.
        var state = State;
        lock (_gate) return new
        {
            enabled = Enabled,
            state,
            email = _account?.Email,
            name = _account?.Name,
            until = _license?.Until,
            cme = !Enabled || _license?.Cme == true,
            contact = new { email = _config?.SupportEmail, telegram = _config?.SupportTelegram },
            // The site's form URL with whoever is here filled in, else null.
            requestForm = _account is not null && _config?.RequestForm is { Length: > 0 } template
                ? template.Replace("{email}", Uri.EscapeDataString(_account.Email))
                          .Replace("{name}", Uri.EscapeDataString(_account.Name ?? ""))
                : null,
        };
    }

    // ------------------------------------------------------------ talking to it

    /// <summary>
    /// One round-trip. Reads everything before writing anything, and abandons the
    /// whole answer if the account changed meanwhile — so the account this shows and
    /// the licence it applies are never taken from two different sign-ins.
    /// </summary>
    public async Task<bool> Check(CancellationToken cancel = default)
    {
        LicenseAccount? account;
        lock (_gate) account = _account;
        if (!Enabled || account is null) return false;     // no account, nothing to ask about

        try
        {
            var (body, sig, at) = await Fetch(IdOf(account.Email) + ".json", cancel);
            // The config is fetched outside the lock with the licence, so both network calls
            // finish before any state changes.
            var cfg = await Config(cancel);

            lock (_gate)
            {
                // The reference comparison is deliberate. SignIn always makes a new
                // LicenseAccount, so even the same address signed in again counts as a different
                // sign-in here.
                if (account != _account) return false;    // signed in as someone else while this was out
                if (cfg is not null) _config = cfg;       // an unsigned or replaced answer changes nothing

                // The site's clock appearing to go backwards beyond ordinary skew: an old answer replayed.
                if (_lastOk != default && at < _lastOk - TimeSpan.FromMinutes(5))
                    return false;

                if (body is null)                         // the site licensed nothing for this account
                {
                    // An empty answer only starts the clock when nothing is held yet. A licence
                    // already held keeps its own last confirmation and so ages towards "offline".
                    if (_license is null) { Answered(at); Save(); }
                    return true;
                }
                if (!Verify(body, sig)) return false;     // keep the old answer, and the old clock
                if (JsonSerializer.Deserialize<LicenseFile>(body) is not { } l
                    || l.Id != IdOf(account.Email))
                    return false;                         // not what was asked for; same handling
                // Seq only ever moves forward. An equal Seq is accepted and refreshes the clock.
                if (_license is not null && l.Seq < _license.Seq)
                    return false;                         // an older licence than the one already held
                (_license, _body, _sig) = (l, Convert.ToBase64String(body), sig);
                Answered(at);                             // the site's clock, with ours behind it
                Save();
                return true;
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // TaskCanceledException also comes from the 20-second HttpClient timeout. Only a
            // cancelled caller token is rethrown; a timeout counts as the site not answering.
            if (cancel.IsCancellationRequested) throw;    // cancelled by the caller — not "the site is down"
            Console.WriteLine("Лицензия: сайт не ответил (" + e.GetType().Name + ").");
            return false;
        }
    }

    /// <summary>The file and its signature, or that the site licensed nothing. Throws when it cannot tell.</summary>
    private async Task<(byte[]? Body, string? Sig, DateTime At)> Fetch(string name, CancellationToken cancel)
    {
        // A query string makes this a different address each time, so no cache between
        // here and the site can hand back an answer saved days ago.
        using var r = await _http.GetAsync(new Uri(_base, name + "?t=" + _now().Ticks), cancel);
        // Date plus Age is the moment the site produced the answer, even when it passed through a
        // cache. For example, Date 12:00:00 with Age 300 gives 12:05:00. A reply without Date is
        // treated as no answer at all.
        var at = (r.Headers.Date ?? throw new HttpRequestException("no Date")).UtcDateTime
                 + (r.Headers.Age ?? TimeSpan.Zero);

        // 403 or 404: the site has nothing under this name.
        if (r.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            return (null, null, at);

        r.EnsureSuccessStatusCode();
        var body = await r.Content.ReadAsByteArrayAsync(cancel);
        // The signature is fetched only after the body succeeded. If it fails, the caller handles
        // the exception and nothing is applied.
        var sig  = await _http.GetStringAsync(new Uri(_base, name + ".sig?t=" + _now().Ticks), cancel);
        return (body, sig, at);
    }

    /// <summary>
    /// The site's config (contact details, request form) — used only when its
    /// signature checks out, else null.
    /// </summary>
    private async Task<LicenseConfig?> Config(CancellationToken cancel)
    {
        try
        {
            var (b, s, _) = await Fetch("config.json", cancel);
            // The config is checked with the same key as licences. A config missing its .sig reads
            // as null and keeps the current one.
            return b is not null && s is not null && Verify(b, s)
                ? JsonSerializer.Deserialize<LicenseConfig>(b)
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or IOException)
        {
            // An absent or unreadable config changes nothing.
            return null;
        }
    }

    /// <summary>Writes the account and asks the site. A different account drops the old licence.</summary>
    public async Task SignIn(string email, string name, CancellationToken cancel = default)
    {
        lock (_gate)
        {
            // The address is stored as typed (trimmed), and only its ID is canonical, so the
            // screen shows what the user entered.
            var account = new LicenseAccount(email.Trim(), name, _now());
            // The account is written before the old licence is cleared. If the write throws,
            // nothing in memory has changed.
            Write(AccountPath, JsonSerializer.Serialize(account));
            // The same address written differently (case, a dot, '+tag') is the SAME licence
            // file on the site, so its answer is kept.
            if (_account is null || IdOf(_account.Email) != IdOf(email))
            { _license = null; _body = null; _sig = null; _lastOk = default; _anchorTicks = null; }
            _account = account;
            // Saving now makes a dropped licence stay dropped on disk even if the Check below
            // fails.
            Save();
        }
        // Called outside the lock, because Check takes _gate itself and awaits the network.
        await Check(cancel);
    }

    public void SignOut()
    {
        lock (_gate)
        {
            _account = null; _license = null; _body = null; _sig = null;
            _lastOk = default; _anchorTicks = null;
            // Deletion failures are ignored, because the in-memory state has already been cleared
            // for this run.
            foreach (var p in new[] { AccountPath, StatePath })
                try { File.Delete(p); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Routes that still answer while the licence says no: everything outside
    /// <c>/api/</c>, and the licence, update, quit and restart routes.
    /// </summary>
    public static bool Open(string path)
    {
        // "/api" itself counts as an API route. "/apiary" does not, and stays open.
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/api", StringComparison.OrdinalIgnoreCase))
            return true;
        return path.Equals   ("/api/license",    StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/license/",  StringComparison.OrdinalIgnoreCase)
            || path.Equals   ("/api/update",     StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/update/",   StringComparison.OrdinalIgnoreCase)
            || path.Equals   ("/api/quit",       StringComparison.OrdinalIgnoreCase)
            || path.Equals   ("/api/restart",    StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// How the licence files are sealed on disk: with Windows DPAPI for the current
/// user on Windows, as plain text elsewhere. A file that does not open reads as
/// "not signed in".
/// </summary>
public sealed record LicenseSeal(Func<string, string> Seal, Func<string, string> Open)
{
    /// <summary>No seal: what is written is what is read back.</summary>
    public static readonly LicenseSeal Plain = new(s => s, s => s);

    public static LicenseSeal ForThisComputer =>
        OperatingSystem.IsWindows() ? Dpapi : Plain;

    // Not a secret; it only ties the sealed files to this program.
    private static readonly byte[] Entropy = "LorroZa.license.v1"u8.ToArray();

    /// <summary>
    /// The "dpapi:" prefix marks a sealed file. Anything without it, such as a plain-text file from
    /// another system, opens as null.
    /// </summary>
    private static readonly LicenseSeal Dpapi = new(
        s => "dpapi:" + Convert.ToBase64String(Crypt(Encoding.UTF8.GetBytes(s), protect: true)!),
        s =>
        {
            if (!s.StartsWith("dpapi:", StringComparison.Ordinal)) return null!;
            try
            {
                return Crypt(Convert.FromBase64String(s["dpapi:".Length..]), protect: false) is { } b
                    ? Encoding.UTF8.GetString(b) : null!;
            }
            catch (FormatException)
            {
                return null!;
            }
        });

    private static byte[]? Crypt(byte[] data, bool protect)
    {
        // AllocHGlobal is given at least one byte, so an empty string still has a valid pointer to
        // pass.
        var input  = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var more   = new Blob { Size = Entropy.Length,  Data = Marshal.AllocHGlobal(Entropy.Length) };
        var output = default(Blob);
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            Marshal.Copy(Entropy, 0, more.Data, Entropy.Length);
            var ok = protect
                ? CryptProtectData(ref input, "LorroZa", ref more, 0, 0, UiForbidden, ref output)
                : CryptUnprotectData(ref input, 0, ref more, 0, 0, UiForbidden, ref output);
            // GetLastWin32Error is only meaningful because of SetLastError = true on the imports.
            if (!ok)
            {
                // A file sealed by somebody else must read as "not signed in" and get
                // rewritten rather than throw out of Load().
                if (protect) throw new IOException($"Windows не защитил файл входа (код {Marshal.GetLastWin32Error()}).");
                return null;
            }

            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            Marshal.FreeHGlobal(more.Data);
            // Output memory is allocated by Windows, so it is released with LocalFree, not
            // FreeHGlobal.
            if (output.Data != 0)
                LocalFree(output.Data);
        }
    }

    // Win32 CryptoAPI through explicit P/Invoke.
    private const int UiForbidden = 0x1;   // CRYPTPROTECT_UI_FORBIDDEN — never pop a dialog from a background service

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy,
        nint reserved, nint prompt, int flags, ref Blob output);
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, ref Blob entropy,
        nint reserved, nint prompt, int flags, ref Blob output);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);

    /// <summary>DATA_BLOB: a byte count and a pointer.</summary>
    private struct Blob { public int Size; public nint Data; }
}
