/*
 * GroupSite writes a data folder and then starts one site over it, and xUnit shares that site with
 * every GroupTests test through IClassFixture. The folder holds a news calendar of two events, MNQ
 * data for two date spans, and a coin registry with two trading USDT perpetuals. Because the site
 * is shared, tests leave state behind: queued coin jobs, a changed disk budget, cards, and a
 * damaged card folder. The tests reach endpoints over HTTP through two helpers. Json asserts
 * success and parses the body, and Poll rereads a status for jobs that run in the background.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FuturesTester.Data.Crypto;
using FuturesTester.Statistics.News;
using FuturesTester.Web;

namespace FuturesTester.Tests.Web;

/// <summary>One site over a small data folder the fixture writes, shared by the endpoint groups' tests.</summary>
public sealed class GroupSite : IDisposable
{
    public Site Site { get; }
    /// <summary>
    /// 2024-01-11 13:30 UTC. The news test builds its one-hour window and its cursor around this
    /// instant.
    /// </summary>
    public static readonly long CpiMs = new DateTimeOffset(2024, 1, 11, 13, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    public GroupSite()
    {
        var root = Site.NewRoot();
        var data = Path.Combine(root, "data");
        // The second event, of group "x", lies one minute after CPI and so falls inside the news
        // test's window, yet that test expects a single event of group "cpi".
        NewsCalendar.Save(NewsCalendar.DefaultPath(data),
        [
            new NewsEvent("1", CpiMs, "Core Inflation Rate MoM", "cpi", 3, 0.3, 0.2, 0.3, "Dec", "%"),
            new NewsEvent("2", CpiMs + 60_000, "Some Other Number", "x", 1, 1, 1, 1, null, null),
        ]);
        // Two weeks of January 2024, and three days in June 2022 so that discovery gets the 18 months it asks for.
        MarketData.WriteMnq(data, new DateOnly(2022, 6, 1), new DateOnly(2022, 6, 3));
        // From 27 December 2023 to 12 January 2024, which covers the nine trading sessions of 2–12
        // January used by the strategy and optimisation tests.
        MarketData.WriteMnq(data, new DateOnly(2023, 12, 27), new DateOnly(2024, 1, 12));
        var store = new CryptoStore(data);
        // Both coins are listed, and the coins test loads BTCUSDT alone. Loading all therefore
        // adds just one job, for ETHUSDT.
        new CoinRegistry
        {
            BuiltUtc = DateTime.UtcNow,
            Coins =
            [
                new CoinEntry("BTCUSDT", CoinState.Trading, true, true, "", true, true, true, null, "PERPETUAL", "COIN", "USDT",
                    new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), null, null),
                new CoinEntry("ETHUSDT", CoinState.Trading, true, true, "", true, true, true, null, "PERPETUAL", "COIN", "USDT",
                    new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), null, null),
            ]
        }.Save(CoinRegistry.PathIn(store));
        // The site is started last, after every file it reads has been written.
        Site = Site.Start(root);
    }

    public void Dispose() => Site.Dispose();
}

public class GroupTests(GroupSite fixture) : IClassFixture<GroupSite>
{
    private HttpClient Http => fixture.Site.Http;

    /// <summary>
    /// Awaits the call and asserts a 2xx status, with the response body as the failure message so
    /// the server's error shows in the test output. It then parses the body as a JSON object.
    /// </summary>
    private static async Task<JsonObject> Json(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>Polls until <paramref name="done"/> holds, for two minutes at most.</summary>
    private async Task<JsonObject> Poll(string path, Func<JsonObject, bool> done)
    {
        // The deadline is two minutes from the first read, with 200 ms between reads. After the
        // deadline the last status is returned even if done is false, so the caller's assertion
        // reports the timeout.
        for (var until = DateTime.UtcNow.AddMinutes(2); ; await Task.Delay(200))
        {
            var status = (await Http.GetFromJsonAsync<JsonObject>(path))!;
            if (done(status) || DateTime.UtcNow > until) return status;
        }
    }

    /// <summary>
    /// 14:30 UTC on 9 January 2024.
    /// </summary>
    private static readonly long Jan9Open = new DateTimeOffset(2024, 1, 9, 14, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    [Fact]
    public async Task Replay_StartedOnAStoredDateAndSteppedToTheDiagnosticEntry_BadDateIs400()
    {
        var dates = await Http.GetFromJsonAsync<JsonObject>("/api/dates");
        Assert.Contains("2024-01-09", dates!["dates"]!.AsArray().Select(d => (string?)d));
        var start = await Json(Http.PostAsJsonAsync("/api/replay/start", new { date = "2024-01-09" }));
        var id = (string)start["sessionId"]!;
        // The replay starts one bar, 60_000 ms, before the open, at 14:29 UTC.
        Assert.Equal(Jan9Open - 60_000, (long)start["state"]!["currentBarMs"]!);
        JsonObject state = start["state"]!.AsObject();
        // Eight steps from 14:29 move the cursor to 14:37, past 14:35, where the entry fills.
        for (var i = 0; i < 8; i++) state = await Json(Http.PostAsync($"/api/replay/{id}/next", null));
        // 09:34 closes, the market entry fills on the next bar's open with the stop and target 80 ticks off that close.
        var trade = Assert.Single(state["trades"]!.AsArray())!;
        Assert.Equal(Jan9Open + 5 * 60_000, (long)trade["entryTimeMs"]!);
        // The stop and the target each lie 80 ticks from the close, on opposite sides, so they are
        // 160 ticks apart.
        Assert.Equal(160, (int)trade["targetPriceTicks"]! - (int)trade["stopPriceTicks"]!);
        Assert.Equal(1, (int)state["position"]!["side"]!);
        // A date written as dd.MM.yyyy is refused with 400, and an unknown session id is refused
        // with 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/replay/start", new { date = "09.01.2024" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync($"/api/replay/{Guid.NewGuid()}/next", null)).StatusCode);
    }

    [Fact]
    public async Task StrategyTest_RunAndChartFromTheStoredMinutes_UnknownTimeframeIs422()
    {
        var strategies = await Http.GetFromJsonAsync<JsonObject>("/api/test/strategies");
        Assert.Contains("DiagnosticLong", strategies!["modules"]!.AsArray().Select(m => (string?)m!["name"]));
        var report = await Json(Http.PostAsJsonAsync("/api/test/run", new { strategy = "DiagnosticLong", from = "2024-01-02", to = "2024-01-12" }));
        Assert.Equal("cme", (string?)report["market"]);
        // One diagnostic long each trading morning: nine sessions from 2 to 12 January.
        Assert.Equal(9, (int)report["parts"]![0]!["summary"]!["trades"]!);
        // One hour at a 15-minute timeframe gives 4 candles. Candle 1 starts at open + 15 minutes,
        // so the candles are aligned on the open.
        var chart = await Json(Http.PostAsJsonAsync("/api/test/chart", new { root = "MNQ", fromMs = Jan9Open, toMs = Jan9Open + 3_600_000, tf = 15, tradeMs = Jan9Open }));
        var candles = chart["candles"]!.AsArray();
        Assert.Equal(4, candles.Count);
        Assert.Equal(Jan9Open + 15 * 60_000, (long)candles[1]![0]!);
        // A timeframe of 7 is not accepted and answers 422.
        var bad = await Http.PostAsJsonAsync("/api/test/chart", new { root = "MNQ", fromMs = Jan9Open, toMs = Jan9Open + 3_600_000, tf = 7, tradeMs = Jan9Open });
        Assert.Equal((HttpStatusCode)422, bad.StatusCode);
    }

    [Fact]
    public async Task Optimization_StartedAndPolledToItsEnd_UnknownJobIs404()
    {
        // The rows come back as target_r values "1" and "2", which matches the total of 2 runs for
        // the range "1:2:1".
        var started = await Json(Http.PostAsJsonAsync("/api/test/optimize",
            new { strategy = "BoxTrap", from = "2024-01-02", to = "2024-01-12", vary = new { target_r = "1:2:1" }, minTrades = 1, cores = 1 }));
        Assert.Equal(2, (int)started["total"]!);
        var status = await Poll($"/api/test/optimize/{started["id"]}", s => (string?)s["state"] != "running");
        Assert.Equal("done", (string?)status["state"]);
        var result = status["result"]!;
        // "evaluated" equals the started total, and searchTo is the requested "to" date.
        Assert.Equal(("cme", 2, "2024-01-12"), ((string?)result["market"], (int)result["evaluated"]!, (string?)result["searchTo"]));
        Assert.Equal(["1", "2"], result["rows"]!.AsArray().Select(r => (string)r!["varied"]!["target_r"]!).Order());
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/test/optimize/nope")).StatusCode);
    }

    [Fact]
    public async Task Discovery_RunStartedFinishedAndReported_ShortPeriodIs422()
    {
        // About ten days is too short for discovery and is refused with 422. The second request
        // spans 2022-06-01 to 2024-01-12.
        var shortPeriod = await Http.PostAsJsonAsync("/api/discovery/start", new { strategy = "BoxTrap", from = "2024-01-02", to = "2024-01-12" });
        Assert.Equal((HttpStatusCode)422, shortPeriod.StatusCode);
        var id = (string)(await Json(Http.PostAsJsonAsync("/api/discovery/start", new { strategy = "BoxTrap", from = "2022-06-01", to = "2024-01-12", cores = 2 })))["id"]!;
        // The run counts as finished only when it is no longer running and its state carries
        // finishedUtc.
        var status = await Poll("/api/discovery/status", s => !(bool)s["running"]! && s["state"]?["finishedUtc"] is not null);
        Assert.Equal(id, (string?)status["id"]);
        var run = Assert.Single((await Http.GetFromJsonAsync<JsonArray>("/api/discovery/runs"))!, r => (string?)r!["id"] == id)!;
        // With data for only three June 2022 days and about two weeks around the new year, the run
        // ends with this few-trades verdict.
        Assert.Equal("Мало сделок", (string?)run["verdict"]);
        var report = await Http.GetStringAsync($"/api/discovery/runs/{id}/report");
        // The report writes the period in dd.MM.yyyy form, joined by an en dash.
        Assert.Contains("Период 01.06.2022 – 12.01.2024", report);
        // After the run finishes, /api/busy reports false.
        Assert.False((bool)(await Http.GetFromJsonAsync<JsonObject>("/api/busy"))!["busy"]!);
    }

    [Fact]
    public async Task LabSession_StartedOrderFilledAndAccountRead_StopAboveABuyIs422()
    {
        var start = await Json(Http.PostAsJsonAsync("/api/lab/start", new { date = "2024-01-09", root = "MNQ" }));
        var id = (string)start["sessionId"]!;
        // A market buy with a stop of 16000 below and a target of 17500 above is first held as a
        // pending order.
        var order = await Json(Http.PostAsJsonAsync($"/api/lab/{id}/order?tf=M1", new { side = "buy", kind = "market", quantity = 1, stop = 16000, target = 17500 }));
        Assert.Equal("market", (string?)order["pending"]!["kind"]);
        await Json(Http.PostAsJsonAsync($"/api/lab/{id}/move", new { minutes = 5 }));
        var account = await Json(Http.GetAsync($"/api/lab/{id}/account?tf=M1"));
        Assert.Equal(("long", 1), ((string?)account["position"]!["side"], (int)account["position"]!["quantity"]!));
        // After a five-minute move, the trade's entry is open + 60_000, one minute after the open.
        Assert.Equal(Jan9Open + 60_000, (long)Assert.Single(account["trades"]!.AsArray())!["entryMs"]!);
        // A stop of 18000, above the level where a buy fills, is refused with 422.
        var wrong = await Http.PostAsJsonAsync($"/api/lab/{id}/order?tf=M1", new { side = "buy", kind = "market", quantity = 1, stop = 18000 });
        Assert.Equal((HttpStatusCode)422, wrong.StatusCode);
    }

    [Fact]
    public async Task LabRobot_DiagnosticLongSetBeforeTheOpen_TradesAsTheStrategyTestDoes()
    {
        // The strategy test runs on the same single day, and its one trade is the reference for
        // the lab robot.
        var report = await Json(Http.PostAsJsonAsync("/api/test/run", new { strategy = "DiagnosticLong", from = "2024-01-09", to = "2024-01-09" }));
        var tested = Assert.Single(report["parts"]![0]!["trades"]!.AsArray())!;
        var id = (string)(await Json(Http.PostAsJsonAsync("/api/lab/start", new { date = "2024-01-09", root = "MNQ" })))["sessionId"]!;
        await Json(Http.PostAsJsonAsync($"/api/lab/{id}/robot?tf=M1", new { strategy = "DiagnosticLong" }));
        await Json(Http.PostAsJsonAsync($"/api/lab/{id}/move", new { minutes = 120 }));
        var account = await Json(Http.GetAsync($"/api/lab/{id}/account?tf=M1"));
        var trade = Assert.Single(account["trades"]!.AsArray())!;
        Assert.False((bool)trade["hand"]!);
        // The robot's trade (hand false) enters at the same time as the tested trade.
        Assert.Equal((long)tested["entry"]!, (long)trade["entryMs"]!);
        // The price is the tested entry in ticks times 0.25; for example, 67000 ticks would give
        // 16750.0.
        Assert.Equal((int)tested["entryPriceTicks"]! * 0.25, (double)trade["entryPrice"]!);
    }

    [Fact]
    public async Task LabProfileQuestionsAndVoiceNotes_ProfileKept_SilentRecordingIs422()
    {
        var questions = await Http.GetFromJsonAsync<JsonObject>("/api/lab/questions");
        Assert.Contains("mainTf", questions!["trader"]!.AsArray().Select(q => (string?)q!["id"]));
        await Json(Http.PutAsJsonAsync("/api/lab/profile", new { mainTf = "M5", sessions = new[] { "us" } }));
        // The profile saved with PUT is read back unchanged.
        Assert.Equal("M5", (string?)(await Http.GetFromJsonAsync<JsonObject>("/api/lab/profile"))!["mainTf"]);
        // A 44-byte WAV header followed by 32000 zero bytes makes one second of silence as 16 kHz
        // mono 16-bit PCM.
        var silence = new byte[44 + 32_000];
        "RIFF"u8.CopyTo(silence); BitConverter.GetBytes(silence.Length - 8).CopyTo(silence, 4);
        "WAVEfmt "u8.CopyTo(silence.AsSpan(8)); BitConverter.GetBytes(16).CopyTo(silence, 16);
        // Format 1 (PCM) and one channel.
        BitConverter.GetBytes((short)1).CopyTo(silence, 20); BitConverter.GetBytes((short)1).CopyTo(silence, 22);
        // A sample rate of 16000 and a byte rate of 32000, which is 16000 samples times 2 bytes.
        BitConverter.GetBytes(16000).CopyTo(silence, 24); BitConverter.GetBytes(32000).CopyTo(silence, 28);
        // A block align of 2 bytes and 16 bits per sample.
        BitConverter.GetBytes((short)2).CopyTo(silence, 32); BitConverter.GetBytes((short)16).CopyTo(silence, 34);
        "data"u8.CopyTo(silence.AsSpan(36)); BitConverter.GetBytes(32_000).CopyTo(silence, 40);
        var note = await Http.PostAsync("/api/lab/vnotes?key=trade-1", new ByteArrayContent(silence));
        // The silent recording is refused with 422, and the list for key trade-1 stays empty
        // afterwards.
        Assert.Equal((HttpStatusCode)422, note.StatusCode);
        Assert.Empty((await Http.GetFromJsonAsync<JsonArray>("/api/lab/vnotes?key=trade-1"))!);
    }

    [Fact]
    public async Task LabAnalysisAndResearch_ComputedOverTheStoredHistory_WindowOutOfRangeIs422()
    {
        // The analysis finds no trades, and its first part starts at 01.06.2022, the earliest
        // stored day.
        var logic = await Json(Http.GetAsync("/api/lab/logic?root=MNQ"));
        Assert.Equal(0, (int)logic["trades"]!);
        Assert.StartsWith("01.06.2022", (string?)logic["parts"]![0]);
        var vp = await Json(Http.GetAsync("/api/research/vp/scenarios?root=MNQ"));
        // The volume-profile scenarios end at 2024-01-12, the last stored day.
        Assert.Equal("2024-01-12", (string?)vp["to"]);
        Assert.True((int)vp["days"]! > 0 && vp["rows"]!.AsArray().Count > 0);
        // A request with windows=3 is out of range and answers 422.
        Assert.Equal((HttpStatusCode)422, (await Http.GetAsync("/api/research/regime?root=MNQ&windows=3")).StatusCode);
    }

    [Fact]
    public async Task Cards_CreatedChangedMarkedGivenAnImageAndDeleted_UnknownCardIs404()
    {
        // A card is created from its title alone, and its updatedUtc becomes the base for the
        // edits that follow.
        var card = (await (await Http.PostAsJsonAsync("/api/cards", new { title = "Пробой утра" })).Content.ReadFromJsonAsync<JsonObject>())!;
        var id = (string)card["id"]!;
        var saved = await Http.PutAsJsonAsync($"/api/cards/{id}", new
        {
            title = "Пробой утра", status = "описана", description = "d",
            rules = new[] { new { id = "", text = "Вход после 09:35", status = "на согласовании" } },
            baseUpdatedUtc = card["updatedUtc"]
        });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // The same old baseUpdatedUtc is sent again after a successful save has changed the card,
        // so this save gets 409.
        var stale = await Http.PutAsJsonAsync($"/api/cards/{id}", new { title = "x", status = "идея", rules = Array.Empty<object>(), baseUpdatedUtc = card["updatedUtc"] });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        // 1704810000000 ms is 9 January 2024 at 14:20 UTC.
        await Http.PostAsJsonAsync($"/api/cards/{id}/marks", new { instrument = "MNQ", tf = "M5", ms = 1704810000000, text = "здесь" });
        // The 8-byte PNG signature followed by four zero bytes; the test checks that it comes back
        // byte for byte as image/png.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];
        var image = (await (await Http.PostAsJsonAsync($"/api/cards/{id}/images",
            new { dataUrl = "data:image/png;base64," + Convert.ToBase64String(png), caption = "c" })).Content.ReadFromJsonAsync<JsonObject>())!;
        var file = await Http.GetAsync($"/api/cards/{id}/images/{image["id"]}");
        Assert.Equal("image/png", file.Content.Headers.ContentType!.MediaType);
        Assert.Equal(png, await file.Content.ReadAsByteArrayAsync());
        var summary = Assert.Single((await Http.GetFromJsonAsync<JsonArray>("/api/cards"))!, c => (string?)c!["id"] == id)!;
        // One rule, one mark and one image, with the status saved by the first PUT.
        Assert.Equal((1, 1, 1, "описана"), ((int)summary["rules"]!, (int)summary["marks"]!, (int)summary["images"]!, (string?)summary["status"]));
        // A card folder left without its card file is listed as damaged; the list still answers.
        var empty = Directory.CreateDirectory(Path.Combine(FuturesTester.Web.Cards.CardFolder.For(fixture.Site.Data), new string('e', 32))).Name;
        // A folder named with 32 'e' characters and no card file is listed with the damaged
        // status, and the list still answers.
        Assert.Equal("повреждена", (string?)Assert.Single((await Http.GetFromJsonAsync<JsonArray>("/api/cards"))!, c => (string?)c!["id"] == empty)!["status"]);
        Assert.Equal(HttpStatusCode.OK, (await Http.DeleteAsync($"/api/cards/{id}")).StatusCode);
        // After the delete, reading the card answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/cards/{id}")).StatusCode);
    }

    [Fact]
    public async Task News_WindowShowsKnownGroupsAndHidesTheActualAfterTheCursor_MissingQueryIs400()
    {
        var ms = GroupSite.CpiMs;
        // With the cursor one millisecond before the event, its actual value is withheld as null.
        var before = await Http.GetFromJsonAsync<JsonObject>($"/api/news?from={ms - 3_600_000}&to={ms + 3_600_000}&cursor={ms - 1}");
        var e = Assert.Single(before!["events"]!.AsArray())!;
        Assert.Equal(("cpi", null), ((string?)e["group"], (double?)e["actual"]));
        // With the cursor exactly at the event's time, the actual value 0.3 is shown.
        var after = await Http.GetFromJsonAsync<JsonObject>($"/api/news?from={ms - 3_600_000}&to={ms + 3_600_000}&cursor={ms}");
        Assert.Equal(0.3, (double)after!["events"]![0]!["actual"]!);
        // A query without "to" and "cursor" is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync($"/api/news?from={ms}")).StatusCode);
    }

    [Fact]
    public async Task Coins_ListedLoadQueuedAndAllLoadedAndStopped_UnknownCoinIs422()
    {
        // q=btc matches BTCUSDT alone, and it is absent before any load.
        var list = await Http.GetFromJsonAsync<JsonObject>("/api/crypto/coins?q=btc");
        Assert.Equal("absent", (string?)Assert.Single(list!["shown"]!.AsArray())!["state"]);
        // The symbol is sent in lower case and is queued as BTCUSDT.
        var load = await (await Http.PostAsJsonAsync("/api/crypto/load", new { symbol = "btcusdt" })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.True((bool)load!["added"]!);
        Assert.Equal("queued", (string?)load["progress"]!["coin"]!["state"]);
        var store = new CryptoStore(fixture.Site.Data);
        Assert.Equal("BTCUSDT", Assert.Single(new CryptoQueue(store).Read()).Symbol);
        // Loading all queues the coins not yet waiting as bulk jobs and raises the disk budget; stopping all takes them out.
        Assert.Equal(1, (int)(await Json(Http.PostAsync("/api/crypto/load-all", null)))["added"]!);
        // Loading all sets the budget to CryptoCoins.AllBudgetGb and marks the ETHUSDT job as
        // bulk.
        Assert.Equal((CryptoCoins.AllBudgetGb, true), (CryptoSettings.Read(store).BudgetGb, new CryptoQueue(store).Read().Single(j => j.Symbol == "ETHUSDT").Bulk));
        Assert.Equal(1, (int)(await Json(Http.PostAsync("/api/crypto/stop-all", null)))["removed"]!);
        // A symbol that is not in the registry is refused with 422.
        Assert.Equal((HttpStatusCode)422, (await Http.PostAsJsonAsync("/api/crypto/load", new { symbol = "NOPEUSDT" })).StatusCode);
    }

    [Fact]
    public async Task LicenseAndUpdate_StatusAnswerWithLicensingAndUpdatesOff()
    {
        // The shared site starts without licence or update variables. Its licence therefore
        // reports disabled and active, updates report disabled and idle, and the licence admin
        // list answers 404.
        var license = await Http.GetFromJsonAsync<JsonObject>("/api/license");
        Assert.Equal((false, "active"), ((bool)license!["license"]!["enabled"]!, (string?)license["license"]!["state"]));
        var update = await Http.GetFromJsonAsync<JsonObject>("/api/update");
        Assert.Equal((false, "idle"), ((bool)update!["enabled"]!, (string?)update["state"]));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/admin/licenses")).StatusCode);
    }
}
