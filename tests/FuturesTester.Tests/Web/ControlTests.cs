/*
 * Tests of the site's control groups: licence gating, licence administration, update checks and
 * the supervised start. The site tests each start their own site over a fresh root from
 * Site.NewRoot, with the environment variables each one needs. The update test builds
 * UpdateService directly instead. Its requests are answered in-process by the Answer handler with
 * a manifest and a signature the test made itself. The supervised test depends on its order: first
 * start, second start, restart, then a new start over the same root.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FuturesTester.Web;

namespace FuturesTester.Tests.Web;

/// <summary>Licence, licence admin, updates and the supervised start: the site's control groups.</summary>
public class ControlTests
{
    /// <summary>
    /// With FUTURES_TESTER_LICENSE set to "1" and no sign-in, the status endpoint still answers,
    /// while a gated endpoint answers 403.
    /// </summary>
    [Fact]
    public async Task LicenseGate_WithLicensingOn_StatusAnswersAndGatedEndpointsAre403()
    {
        var root = Site.NewRoot();
        using var site = Site.Start(root, new Dictionary<string, string>
        {
            ["FUTURES_TESTER_LICENSE"] = "1",
            ["FUTURES_TESTER_LICENSE_URL"] = "http://127.0.0.1:9/licenses/",
        });
        var status = await site.Http.GetFromJsonAsync<JsonObject>("/api/license");
        Assert.True((bool)status!["license"]!["enabled"]!);
        Assert.Equal("signed-out", (string?)status["license"]!["state"]);
        // /api/cards stands for a gated endpoint; its 403 body carries the same state field the
        // status reports.
        var gated = await site.Http.GetAsync("/api/cards");
        Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
        Assert.Equal("signed-out", (string?)(await gated.Content.ReadFromJsonAsync<JsonObject>())!["state"]);
        // /api/update answers 200 even with licensing on and signed out, so it is outside the
        // gate.
        Assert.Equal(HttpStatusCode.OK, (await site.Http.GetAsync("/api/update")).StatusCode);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task LicenseAdmin_SetPublishesSignedEntry_EmptyEmailIs422()
    {
        var root = Site.NewRoot();
        // The admin's signing key and the upload tool live under HOME, which the site gets as root.
        var config = Directory.CreateDirectory(Path.Combine(root, ".config", "zentrader")).FullName;
        // A new P-256 key is exported as PKCS#8 PEM and disposed right after, so this test cannot
        // check the site's signature against it; only the .sig file's presence is asserted.
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            File.WriteAllText(Path.Combine(config, "license-signing.pem"), key.ExportPkcs8PrivateKeyPem());
        // The upload goes to the yc stand-in, which keeps what it is sent in YC_STUB_DIR.
        var bin = Directory.CreateDirectory(Path.Combine(root, "yandex-cloud", "bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "yc"), Path.Combine(Stubs.StandIn.Repo, "stubs", "bin", "yc"));
        var uploads = Path.Combine(root, "yc");
        using var site = Site.Start(root, new Dictionary<string, string> { ["YC_STUB_DIR"] = uploads });

        // The email is sent in mixed case. The published file is looked up by IdOf of the
        // lower-case form, so the path matches only if the site lowers the case before deriving
        // the id.
        var set = await site.Http.PostAsJsonAsync("/api/admin/licenses",
            new { action = "set", email = "Trader@Example.com", name = "T", cme = true, until = "2027-03-01" });
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        var entry = (await set.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal("active", (string?)entry["status"]);
        // A "published" value equal to "seq" shows that the entry just written was also uploaded.
        Assert.Equal((long)entry["seq"]!, (long?)entry["published"]);
        var list = await site.Http.GetFromJsonAsync<JsonArray>("/api/admin/licenses");
        Assert.Equal("2027-03-01", (string?)Assert.Single(list!)!["until"]);
        var published = Path.Combine(uploads, "storage", "lorroza.pro", "licenses", LicenseService.IdOf("trader@example.com") + ".json");
        Assert.Contains("2027-03-01", File.ReadAllText(published));
        Assert.True(File.Exists(published + ".sig"));

        // An email of a single space counts as empty and is refused with 422.
        var blank = await site.Http.PostAsJsonAsync("/api/admin/licenses", new { action = "set", email = " ", until = "2027-03-01" });
        Assert.Equal((HttpStatusCode)422, blank.StatusCode);
    }

    [Fact]
    public async Task Update_CheckOffersOnlyANewerVersion_AFailedInstallOnlyAfterRetry()
    {
        using var owner = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = Encoding.UTF8.GetBytes("""
            {"release":{"version":"2.1.0","file":"LorroZa-Setup-2.1.0.exe","size":3145728,"sha256":"AB","summary":"s","important":false},
             "beta":{"version":"2.2.0","file":"x","size":1,"sha256":"CD"}}
            """);
        // Builds a service that trusts the owner's public key and fetches from a handler. The
        // handler returns the signature for any path ending in ".sig" and the manifest for every
        // other path.
        UpdateService Service(string current, string? home = null)
        {
            // The signature is the DER (RFC 3279) form of an ECDSA signature, sent as base64 text.
            // It is made afresh on each call, and every such signature verifies with the same
            // owner key.
            var sig = Convert.ToBase64String(owner.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            return new UpdateService(home ?? Site.NewRoot(), current, true, new Uri("http://updates.test/download/version.json"),
                new Answer(path => path.EndsWith(".sig") ? Encoding.ASCII.GetBytes(sig) : manifest),
                owner.ExportSubjectPublicKeyInfoPem());
        }
        JsonObject Status(UpdateService service) =>
            JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(service.Status(), TestDto.Options))!.AsObject();
        async Task<JsonObject> StatusAfterCheck(string current)
        {
            var service = Service(current);
            await service.Check();
            Assert.True(service.Answered);
            return Status(service);
        }

        var offered = await StatusAfterCheck("2.0.0");
        Assert.Equal("available", (string?)offered["state"]);
        Assert.Equal("2.1.0", (string?)offered["offer"]!["version"]);
        // The offered size of 3145728 bytes divided by 1048576 gives 3.0, so megabytes are counted
        // in units of 2^20 bytes.
        Assert.Equal(3.0, (double)offered["offer"]!["megabytes"]!);
        // When the current version equals the release version, the check reports idle; the beta
        // 2.2.0 is not offered in either check.
        Assert.Equal("idle", (string?)(await StatusAfterCheck("2.1.0"))["state"]);

        // An install of 2.1.0 was started and the program still runs 2.0.0: that version is not offered again until Retry.
        var home = Site.NewRoot();
        Directory.CreateDirectory(Path.Combine(home, "updates"));
        // pending.json records a started install of 2.1.0 while the service still reports 2.0.0.
        File.WriteAllText(Path.Combine(home, "updates", "pending.json"), """{"Version":"2.1.0","File":"x","Sha256":"AB"}""");
        var failed = Service("2.0.0", home);
        await failed.Check();
        // Status(failed) is called twice, and each call serialises the service's status anew.
        Assert.Equal(("failed", null), ((string?)Status(failed)["state"], Status(failed)["offer"]));
        await failed.Retry();
        Assert.Equal(("available", "2.1.0"), ((string?)Status(failed)["state"], (string?)Status(failed)["offer"]!["version"]));
    }

    [Fact]
    public async Task Supervised_SecondInstanceExits3_RestartExits42_QuitExits0()
    {
        var root = Site.NewRoot();
        var supervised = new Dictionary<string, string> { ["FUTURES_TESTER_SUPERVISED"] = "1" };
        using (var first = Site.Start(root, supervised))
        {
            // wait: false is needed because the second instance exits without becoming ready; it
            // exits with 3 while the first still runs over the root.
            using (var second = Site.Start(root, supervised, wait: false))
                Assert.Equal(3, second.WaitExit());
            Assert.True(File.Exists(Path.Combine(root, "site.lock")));
            var restart = await first.Http.PostAsync("/api/restart", null);
            Assert.True((bool)(await restart.Content.ReadFromJsonAsync<JsonObject>())!["accepted"]!);
            // The restart request is answered as accepted before the process exits with 42.
            Assert.Equal(42, first.WaitExit());
        }
        // Once the first site is disposed, a new start over the same root succeeds.
        using var again = Site.Start(root, supervised);
        await again.Http.PostAsync("/api/quit", null);
        Assert.Equal(0, again.WaitExit());
    }

    /// <summary>Answers every request with the bytes the test gives for its path.</summary>
    private sealed class Answer(Func<string, byte[]> body) : HttpMessageHandler
    {
        /// <summary>
        /// The handler ignores the method and the host. Only the request path chooses the body, and
        /// every answer is 200.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(body(request.RequestUri!.AbsolutePath))
            });
    }
}
