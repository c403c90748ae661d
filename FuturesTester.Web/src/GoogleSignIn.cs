/*
 * Implements Google sign-in through the OAuth authorization-code flow with PKCE. Start builds the
 * consent URL and stores a random state together with its verifier and redirect address. Finish
 * consumes that state, exchanges the code at the token endpoint and hands the id_token to Verify.
 * Verify checks the RS256 signature against Google's published keys, then the issuer, audience,
 * expiry and email verification. Start and Finish must run on the same instance, because they
 * share the pending dictionary and entries expire after 15 minutes. LicenseEntry is a separate
 * JSON record with lowercase property names.
 */
#pragma warning disable
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;

namespace FuturesTester.Web
{
    /// <summary>
    /// «Продолжить с Google» — OAuth с PKCE в системном браузере по loopback:
    /// ссылка для входа, обмен кода и проверка подписи id_token.
    /// </summary>
    public sealed class GoogleSignIn
    {
        string _id, _secret;
        readonly HttpClient _http;
        readonly Func<DateTime> _now;
        /// <summary>
        /// Keyed by state. It keeps the verifier and redirect that Finish must send back. Made
        /// drives the 15-minute expiry, which Start prunes and Finish checks.
        /// </summary>
        readonly ConcurrentDictionary<string, (string Verifier, string Redirect, DateTime Made)> _pending;

        public GoogleSignIn(string clientId, string clientSecret,
            HttpMessageHandler handler = null, Func<DateTime> now = null)
        {
            _id = clientId;
            _secret = clientSecret;
            _http = new HttpClient(handler ?? new HttpClientHandler())
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
            // The clock is injectable and feeds both the pending expiry and the id_token exp
            // check.
            _now = now ?? (() => DateTime.UtcNow);
            _pending = new ConcurrentDictionary<string, (string, string, DateTime)>();
        }

        /// <summary>
        /// client_secret.json, скачанный из Google Cloud: учётные данные типа
        /// «desktop app» — `{"installed":{client_id, client_secret, ...}}`;
        /// иначе — плоский client_id/client_secret.
        /// </summary>
        public static GoogleSignIn FromFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var c = doc.RootElement;
                // The desktop-app file wraps its fields in "installed", so that wrapper is
                // unwrapped; a flat file is used as is. A missing client_id throws
                // KeyNotFoundException, which is caught below.
                if (c.TryGetProperty("installed", out var body)) c = body;
                return new GoogleSignIn(
                    c.GetProperty("client_id").GetString(),
                    c.GetProperty("client_secret").GetString());
            }
            catch (Exception e) when (e is IOException or JsonException
                or KeyNotFoundException or InvalidOperationException)
            {
                // Null means no client could be built, whether the file is absent or its content
                // is malformed.
                return null;
            }
        }

        /// <summary>
        /// Base64url without padding: 24 bytes give 32 characters and 48 bytes give 64.
        /// </summary>
        static string B64Url(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        /// <summary>
        /// Restores the stripped padding. A length of 43 gives 43 % 4 = 3, then (4 - 3) % 4 = 1, so
        /// one '=' is added; a length of 44 adds none.
        /// </summary>
        static byte[] FromB64Url(string s) =>
            Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/')
                .PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

        /// <summary>Ссылка для входа; заодно запоминает state/PKCE на 15 минут.</summary>
        public string Start(string redirect)
        {
            // ConcurrentDictionary allows removal while it is being enumerated, so stale entries
            // are dropped in place on each Start.
            foreach (var (old, p) in _pending)
                if (_now() - p.Made > TimeSpan.FromMinutes(15)) _pending.TryRemove(old, out _);

            var state = B64Url(RandomNumberGenerator.GetBytes(24));
            // A 48-byte verifier encodes to 64 characters, inside the 43–128 length PKCE requires.
            var verifier = B64Url(RandomNumberGenerator.GetBytes(48));
            _pending[state] = (verifier, redirect, _now());
            // The S256 challenge is the base64url SHA-256 of the ASCII verifier. Google recomputes
            // it from the code_verifier that Finish sends.
            var challenge = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            return "https://accounts.google.com/o/oauth2/v2/auth?" + string.Join("&",
                "client_id=" + Uri.EscapeDataString(_id),
                "redirect_uri=" + Uri.EscapeDataString(redirect),
                "response_type=code",
                "scope=" + Uri.EscapeDataString("openid email profile"),
                "state=" + state,
                "code_challenge=" + challenge,
                "code_challenge_method=S256",
                // всегда показывать выбор аккаунта: на общем компьютере иначе
                // вход тихо идёт под чужим Google-аккаунтом
                "prompt=select_account");
        }

        /// <summary>
        /// Обмен кода на id_token по запомненным state/PKCE и адресу возврата;
        /// затем проверка id_token (см. <see cref="Verify"/>).
        /// </summary>
        public async Task<(string Email, string Name)> Finish(string code, string state,
            CancellationToken cancel = default)
        {
            // Nulls are checked first because a null key would make TryRemove throw. TryRemove
            // makes each state single-use, so a repeated call with the same state is rejected.
            if (code is null || state is null ||
                !_pending.TryRemove(state, out var p) ||
                _now() - p.Made > TimeSpan.FromMinutes(15))
                throw new InvalidOperationException("Вход устарел — нажмите «Продолжить с Google» ещё раз.");

            // redirect_uri must equal the one in the authorization request, which is why it was
            // stored with the state.
            using var r = await _http.PostAsync("https://oauth2.googleapis.com/token",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["code"] = code,
                    ["client_id"] = _id,
                    ["client_secret"] = _secret,
                    ["redirect_uri"] = p.Redirect,
                    ["grant_type"] = "authorization_code",
                    ["code_verifier"] = p.Verifier,
                }), cancel);
            var body = await r.Content.ReadAsStringAsync(cancel);
            if (!r.IsSuccessStatusCode)
                throw new InvalidOperationException("Google не подтвердил вход — попробуйте ещё раз.");
            using var doc = JsonDocument.Parse(body);
            // A missing, non-string or empty id_token all produce the same message as a failed
            // status.
            if (!doc.RootElement.TryGetProperty("id_token", out var idTok) ||
                idTok.GetString() is not { Length: > 0 } idToken)
                throw new InvalidOperationException("Google не подтвердил вход — попробуйте ещё раз.");
            return await Verify(idToken, cancel);
        }

        /// <summary>
        /// Проверяет, что id_token: подписан ключом Google (RS256, ключи берём
        /// с jwks Google), выдан для нашего client_id, не просрочен, и почта
        /// подтверждена Google. Возвращает (почта, имя). Любая ошибка ⇒
        /// исключение с понятным текстом.
        /// </summary>
        public async Task<(string Email, string Name)> Verify(string idToken,
            CancellationToken cancel = default)
        {
            // A compact JWT is header.payload.signature, each part base64url-encoded.
            var parts = idToken.Split('.');
            if (parts.Length != 3) throw new InvalidOperationException("Ответ Google повреждён.");
            using var header = JsonDocument.Parse(FromB64Url(parts[0]));
            using var payload = JsonDocument.Parse(FromB64Url(parts[1]));

            // Only RS256 is accepted, so the token's own header cannot pick a different algorithm
            // for the check below.
            if (header.RootElement.GetProperty("alg").GetString() != "RS256")
                throw new InvalidOperationException("Ответ Google повреждён.");
            var kid = header.RootElement.GetProperty("kid").GetString();
            // The key set is downloaded on every Verify call, and the key is matched by the
            // header's kid.
            var jwksBody = await _http.GetStringAsync(
                "https://www.googleapis.com/oauth2/v3/certs", cancel);
            using var jwksDoc = JsonDocument.Parse(jwksBody);
            var key = jwksDoc.RootElement.GetProperty("keys").EnumerateArray()
                .FirstOrDefault(k => k.GetProperty("kid").GetString() == kid);
            // When no kid matches, FirstOrDefault yields a default JsonElement whose ValueKind is
            // Undefined, which this check catches.
            if (key.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("Ответ Google не проверен — попробуйте ещё раз.");

            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = FromB64Url(key.GetProperty("n").GetString()),
                Exponent = FromB64Url(key.GetProperty("e").GetString()),
            });
            // The signature covers the first two segments exactly as received, joined by a dot,
            // not re-serialized JSON.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!rsa.VerifyData(signed, FromB64Url(parts[2]), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
                throw new InvalidOperationException("Ответ Google не проверен.");

            var iss = payload.RootElement.GetProperty("iss").GetString() ?? "";
            var aud = payload.RootElement.GetProperty("aud");
            // aud may be a single string or an array; either form must contain our client_id.
            var audOk = aud.ValueKind == JsonValueKind.String
                ? aud.GetString() == _id
                : aud.EnumerateArray().Any(a => a.GetString() == _id);
            var exp = payload.RootElement.GetProperty("exp").GetInt64();
            // Allows 5 minutes of skew: a token with exp at 10:00 is still accepted while the
            // clock reads up to 10:05.
            if (iss is not ("accounts.google.com" or "https://accounts.google.com") ||
                !audOk ||
                DateTimeOffset.FromUnixTimeSeconds(exp) < new DateTimeOffset(_now()).AddMinutes(-5))
                throw new InvalidOperationException("Ответ Google не для этой программы или устарел.");
            // && binds tighter than ||, so the token is rejected when email_verified is missing,
            // or when it is neither JSON true nor the string "true".
            if (!payload.RootElement.TryGetProperty("email_verified", out var ev) ||
                ev.ValueKind != JsonValueKind.True &&
                !(ev.ValueKind == JsonValueKind.String && ev.GetString() == "true"))
                throw new InvalidOperationException("Почта этого аккаунта Google не подтверждена.");

            var email = payload.RootElement.GetProperty("email").GetString();
            // The name claim is optional and comes back null when absent.
            var name = payload.RootElement.TryGetProperty("name", out var nm) ? nm.GetString() : null;
            return (email, name);
        }
    }

    /// <summary>
    /// A serialized license record. Published is nullable with a null default, so it can be left
    /// out.
    /// </summary>
    public sealed record LicenseEntry(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("note")] string Note,
        [property: JsonPropertyName("cme")] bool Cme,
        [property: JsonPropertyName("until")] string Until,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("seq")] long Seq,
        [property: JsonPropertyName("created")] DateTime Created,
        [property: JsonPropertyName("changed")] DateTime Changed,
        [property: JsonPropertyName("published")] long? Published = null);
}
