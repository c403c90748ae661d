using System.Globalization;
using System.Collections.Concurrent;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;
using FuturesTester.Statistics.Discovery;
using FuturesTester.Web;
using FuturesTester.Web.Cards;
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;
using Microsoft.AspNetCore.StaticFiles;

// The whole process formats and parses with ru-RU, where the decimal separator is a comma. That is
// why dates and floating-point query values below name InvariantCulture explicitly.
var culture = CultureInfo.GetCultureInfo("ru-RU");
CultureInfo.CurrentUICulture = culture;
CultureInfo.CurrentCulture = culture;
CultureInfo.DefaultThreadCurrentUICulture = culture;
CultureInfo.DefaultThreadCurrentCulture = culture;
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("FUTURES_TESTER_URL") ?? "http://127.0.0.1:5074");
var app = builder.Build();
// When supervised, a null lock stream means another instance already holds the data folder. The
// process then exits with code 3 before serving anything. The stream stays open until the process
// ends.
using var siteLock = Supervised.Start(app, Environment.GetEnvironmentVariable("FUTURES_TESTER_DATA"));
if (Supervised.On && siteLock is null) return 3;       // второй экземпляр не стартует
LocalOnly.UseLocalOnly(app);
// Declared before the middleware because middleware has to be added before the static files and
// endpoints below. It is only assigned further down, yet still before app.Run. The lambda captures
// the variable rather than its value, so every request sees the licence service.
LicenseService? licenseGate = null;                       // лицензия закрывает доступ отдельным промежуточным обработчиком
// Runs after LocalOnly and before UseDefaultFiles/UseStaticFiles. While the licence is not
// "active", static files are refused too, except for paths LicenseService.Open admits.
app.Use(async (context, next) =>
{
    if (licenseGate is not null && licenseGate.Enabled)
    {
        var licenses = licenseGate;
        if (!LicenseService.Open(context.Request.Path.Value ?? "") && licenses.State != "active")
        {
            context.Response.StatusCode = 403;
            await context.Response.WriteAsJsonAsync(new { denied = "Нужен вход в Zen Trader", state = licenses.State });
            return;
        }
    }
    await next();
});
// Must come before UseStaticFiles: it only rewrites "/" to the default document, and the static
// file middleware then serves it.
app.UseDefaultFiles();
var staticOptions = new StaticFileOptions
{
    // The shell must not stick in the browser cache next to files it hashes -- a stale index pointing
    // at a chunk the server no longer has, so that every lazy screen fails to load.
    OnPrepareResponse = context => context.Context.Response.Headers.CacheControl = "no-cache"
};
app.UseStaticFiles(staticOptions);
// RepositoryRoot runs only when FUTURES_TESTER_DATA is unset, and it throws if no
// FuturesTester.sln lies above the binaries.
var data = Environment.GetEnvironmentVariable("FUTURES_TESTER_DATA") ?? Path.Combine(RepositoryRoot(), "data");
var catalog = new ReplayCatalog(data);
var sessions = new ConcurrentDictionary<Guid, ReplayTimeline>();
var order = new ConcurrentQueue<Guid>();
app.MapGet("/api/dates", () => Results.Ok(new
{
    dates = catalog.Dates.Select(x => x.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
    lastCoveredDate = SessionCalendar.LastCoveredDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
}));
app.MapGet("/api/calendar", () => Results.Ok(new
{
    lastCoveredDate = SessionCalendar.LastCoveredDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    waiting = SessionCalendar.WaitingHoliday is { } w ? new
    {
        date = w.Item1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        name = w.Item2
    } : null
}));
app.MapPost("/api/replay/start", (StartReplayRequest request) =>
{
    if (!DateOnly.TryParseExact(request.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        return Results.BadRequest(new { error = "Date must be YYYY-MM-DD" });
    try
    {
        var timeline = catalog.Build(date, request.StrictDll ? DailyLossMode.Strict : DailyLossMode.Research);
        var id = Guid.NewGuid();
        sessions[id] = timeline;
        order.Enqueue(id);
        while (sessions.Count > 8 && order.TryDequeue(out var old)) sessions.TryRemove(old, out _);
        return Results.Ok(new { sessionId = id, state = timeline.Current() });
    }
    catch (Exception exception) when (exception is InvalidDataException or ArgumentException or OverflowException)
    {
        return Results.UnprocessableEntity(new { error = exception.Message });
    }
});
app.MapGet("/api/replay/{id:guid}", (Guid id) => sessions.TryGetValue(id, out var item) ? Results.Ok(item.Current()) : Results.NotFound());
app.MapPost("/api/replay/{id:guid}/next", (Guid id) => sessions.TryGetValue(id, out var item) ? Results.Ok(item.Next()) : Results.NotFound());
app.MapPost("/api/replay/{id:guid}/previous", (Guid id) => sessions.TryGetValue(id, out var item) ? Results.Ok(item.Previous()) : Results.NotFound());

// The lab folder sits beside the directory that holds the run registry's default file.
var labRoot = Path.Combine(Path.GetDirectoryName(RunRegistry.DefaultPath(data))!, "lab");
var lab = new LabCatalog(data, labRoot) { Strategies = StrategyCatalog.All };
var voice = new LabVoiceNotes(Path.Combine(labRoot, "vnotes"));
var vpMixes = new VpMixStore(Path.Combine(labRoot, "vp-mixes.json"));
app.MapGet("/api/vp/mixes", () => Results.Ok(vpMixes.All()));
app.MapPut("/api/vp/mix/{root}", (string root, RobotVpMix mix) =>
{
    try { vpMixes.Save(root, mix); return Results.Ok(vpMixes.All()); }
    catch (ArgumentException e) { return Results.UnprocessableEntity(new { error = e.Message }); }
});
app.MapGet("/api/lab/instruments", () => Lab(() => Results.Ok(lab.Instruments())));
app.MapGet("/api/lab/coin", (string symbol) => Lab(() =>
{
    var instrument = lab.Coin(symbol);
    return instrument is null
        ? Results.NotFound(new { error = symbol + ": минуток монеты нет — «Загрузить» в списке монет Реплея" })
        : Results.Ok(instrument);
}));
app.MapPost("/api/lab/start", (LabStartRequest request) => Lab(() =>
{
    if (!DateOnly.TryParseExact(request.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
        return Results.BadRequest(new { error = "Date must be YYYY-MM-DD" });
    var (id, session) = lab.Start(request.Root ?? "MNQ", date);
    return Results.Ok(new { sessionId = id, state = session.Cursor() });
}));
app.MapGet("/api/lab/{id:guid}", (Guid id) => Lab(() =>
{
    var session = lab.Find(id);
    return session is null ? Results.NotFound() : Results.Ok(session.Cursor());
}));
app.MapGet("/api/lab/{id:guid}/bars", (Guid id, string tf, int? count, long? before, string? median, string? vwap, string? bb, int? atr, string? bt, string? btopen, int? btauto, string? vp) => Lab(() =>
{
    var session = lab.Find(id);
    if (session is null) return Results.NotFound();
    if (!Enum.TryParse<LabTimeframe>(tf, true, out var timeframe)) return Results.BadRequest(new { error = "Unknown timeframe" });
    MedianMode? medianMode = null; VwapAnchor? vwapAnchor = null; BollingerSpec? boll = null;
    if (!string.IsNullOrEmpty(median))
    {
        if (!Enum.TryParse<MedianMode>(median, true, out var m)) return Results.BadRequest(new { error = "median: globex, rth or mix" });
        medianMode = m;
    }
    if (!string.IsNullOrEmpty(vwap))
    {
        if (!Enum.TryParse<VwapAnchor>(vwap, true, out var a)) return Results.BadRequest(new { error = "vwap: cme or rth" });
        vwapAnchor = a;
    }
    if (!string.IsNullOrEmpty(bb))
    {
        var parts = bb.Split(',', ':');
        // "20,2" and "20:2" are both accepted. The deviation is parsed with InvariantCulture, so
        // "20,2.5" works. A comma cannot serve as the decimal mark here because it already splits
        // period from deviation.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var period) ||
            period is < 2 or > 200 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dev) ||
            dev is <= 0 or > 10)
            return Results.BadRequest(new { error = "bb: period 2-200 and deviations 0-10, e.g. 20,2" });
        boll = new BollingerSpec(period, dev);
    }
    // A missing atr is null, and null matches no relational pattern, so it passes. Only a given
    // value outside 2–200 is rejected. The same holds for btauto below.
    if (atr is < 2 or > 200) return Results.BadRequest(new { error = "atr: period 2-200" });
    // LabIndicators is built only when at least one indicator was asked for. Otherwise the session
    // receives null.
    var anyIndicator = medianMode != null || vwapAnchor != null || boll != null || atr != null;
    BigTradeSettings? bigTrades = null;
    if (!string.IsNullOrEmpty(bt))
    {
        var threshold = bt.Split(',');
        var open = (btopen ?? "03:00,09:30").Split(',');
        var coin = Instrument.IsCoin(session.Root);
        var btMin = coin ? CoinBigTrades.Floor : BigTradeDays.Floor;
        var btMax = coin ? int.MaxValue : 100_000;
        // Coin thresholds start at 10 000, with no upper bound beyond int range. Futures
        // thresholds run from 10 to 100 000. The two opens default to 03:00 and 09:30, the
        // European open must come first, and the US open may be no later than 17:00.
        if (threshold.Length != 3 || !threshold.All(x => int.TryParse(x, out var n) && n >= btMin && n <= btMax) ||
            open.Length != 2 || !TimeOnly.TryParseExact(open[0], "HH:mm", out var europe) ||
            !TimeOnly.TryParseExact(open[1], "HH:mm", out var us) || europe >= us ||
            us > new TimeOnly(17, 0))
            return Results.BadRequest(new { error = coin
                ? $"Пороги Big Trades монеты — от {10_000:N0} USDT"
                : "bt: three thresholds from 10 contracts; btopen: Europe and US open, HH:mm, Europe first, US before 17:00" });
        if (btauto is < 1 or > 100) return Results.BadRequest(new { error = "btauto: share of the largest orders, 1-100 %" });
        // The thresholds were already validated with int.TryParse above, so these int.Parse calls
        // cannot throw.
        bigTrades = new BigTradeSettings(int.Parse(threshold[0]), int.Parse(threshold[1]), int.Parse(threshold[2]), europe, us, btauto);
    }
    var profiles = new List<ProfileKind>();
    // One profile per letter, case-insensitive, with repeats kept. An unknown letter throws
    // ArgumentException, which Lab turns into 422 rather than the 400 used by the checks above.
    foreach (var ch in vp ?? "")
        profiles.Add(char.ToUpperInvariant(ch) switch
        {
            'M' => ProfileKind.Month, 'W' => ProfileKind.Week, 'D' => ProfileKind.Day, 'H' => ProfileKind.Hour,
            _ => throw new ArgumentException("vp: letters M, W, D, H")
        });
    return Results.Ok(session.Bars(timeframe, count ?? 600, before,
        anyIndicator ? new LabIndicators(medianMode, vwapAnchor, boll, atr) : null, bigTrades, profiles));
}));
app.MapPost("/api/lab/{id:guid}/move", (Guid id, LabMoveRequest request) => Lab(() =>
{
    var session = lab.Find(id);
    if (session is null) return Results.NotFound();
    // The argument to Persist is evaluated first, so the session is saved only after Move returns.
    // If Move throws, nothing is written and Lab maps the error.
    return Persist(lab, id, Results.Ok(session.Move(request.Minutes, request.AllowUndo, ParseUntil(request.Until))));
}));
// Прыжок к моменту: `ms` — epoch-миллисекунда минутки; старый вид `date` — дата без времени.
app.MapPost("/api/lab/{id:guid}/goto", (Guid id, LabGotoRequest request) => Lab(() =>
{
    var session = lab.Find(id);
    if (session is null) return Results.NotFound();
    // A given ms always wins over date. A date alone jumps to LabSession.DefaultStartMs for that
    // day.
    if (request.Ms is { } ms)
        return Persist(lab, id, Results.Ok(session.GoTo(ms, request.AllowUndo)));
    if (DateOnly.TryParseExact(request.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date))
        return Persist(lab, id, Results.Ok(session.GoTo(LabSession.DefaultStartMs(date), request.AllowUndo)));
    return Results.BadRequest(new { error = "Give ms or a YYYY-MM-DD date" });
}));
app.MapGet("/api/lab/{id:guid}/account", (Guid id, string tf) => LabAccountAction(lab, id, tf, null));
app.MapPost("/api/lab/{id:guid}/order", (Guid id, string tf, LabOrderRequest order) => LabAccountAction(lab, id, tf,
    (account, i) => { account.SubmitEntry(i, order, Enum.Parse<LabTimeframe>(tf ?? "M1", true)); }));
var profiles = new LabProfileStore(Path.Combine(Path.GetDirectoryName(RunRegistry.DefaultPath(data))!, "trader-profile.json"));
app.MapGet("/api/lab/questions", () => Results.Ok(new
{
    trader = LabQuestions.Profile,
    trade = LabQuestions.Trade
}));
app.MapGet("/api/lab/profile", () => Lab(() => Results.Ok(profiles.Load() ?? new LabTraderProfile())));
app.MapPut("/api/lab/profile", (LabTraderProfile profile) => Lab(() => Results.Ok(profiles.Save(profile))));
app.MapGet("/api/lab/{id:guid}/trades/context", (Guid id) => Lab(() =>
    lab.Find(id) is { } s ? Results.Ok(s.TradeContexts()) : Results.NotFound()));
app.MapGet("/api/lab/rules/setups", (string? root) => Lab(() =>
{
    // Unlike the logic, orders and research routes, the root here is used as given, without
    // trimming or upper-casing.
    var r = root ?? "MNQ";
    var parts = SetupRulesService.Parts(lab.History(r).Minutes);
    return Results.Ok(SetupRulesService.Counts(lab.Saved(r).ToList(), parts.BackTo));
}));
app.MapGet("/api/lab/rules", (string? root, string? setup) => Lab(() =>
{
    var r = root ?? "MNQ";
    var h = lab.History(r);
    return Results.Ok(SetupRulesService.Analyze(r, lab.Saved(r).ToList(), h.Bars, h.Minutes, SessionCalendar.ForRoot(r), Instrument.ByRoot(r), h.BigTrades, setup));
}));
app.MapGet("/api/lab/vnotes", (string key) => Lab(() => Results.Ok(voice.For(key))));
// The body is read fully into memory before the note is stored. This handler is not wrapped in
// Lab, so only the two exceptions below become 422.
app.MapPost("/api/lab/vnotes", async (HttpRequest request, string key, string? hint, CancellationToken cancel) =>
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer, cancel);
    try
    {
        return Results.Ok(await voice.Add(key, buffer.ToArray(), hint, cancel));
    }
    catch (Exception e) when (e is InvalidOperationException or LabTradingException)
    {
        return Results.UnprocessableEntity(new { error = e.Message });
    }
});
app.MapPost("/api/lab/vnotes/{nid:long}/text", (long nid, LabVoiceTextRequest request) => Lab(() =>
    Results.Ok(voice.SetText(nid, request.Text))));
app.MapPost("/api/lab/vnotes/{nid:long}/delete", (long nid) => Lab(() =>
{
    voice.Delete(nid);
    return Results.Ok(new { ok = true });
}));
app.MapGet("/api/lab/vnotes/{nid:long}/audio", (long nid) =>
{
    var path = voice.AudioPath(nid);
    // Range processing lets an audio element seek without downloading the whole file.
    return path is null ? Results.NotFound() : Results.File(path, "audio/wav", enableRangeProcessing: true);
});
app.MapGet("/api/lab/logic", (string? root) => Lab(() =>
{
    var r = string.IsNullOrWhiteSpace(root) ? "MNQ" : root.Trim().ToUpperInvariant();
    var h = lab.History(r);
    return Results.Ok(TraderLogicService.Analyze(r, lab.Saved(r).ToList(), h.Bars, h.Minutes, FuturesTester.Engine.Sessions.SessionCalendar.ForRoot(r), Instrument.ByRoot(r), h.BigTrades));
}));
app.MapGet("/api/lab/orders", (string? root) => Lab(() =>
{
    var r = string.IsNullOrWhiteSpace(root) ? "MNQ" : root.Trim().ToUpperInvariant();
    var h = lab.History(r);
    return Results.Ok(OrderLogicService.Analyze(r, lab.Saved(r).ToList(), h.Bars, h.Minutes, FuturesTester.Engine.Sessions.SessionCalendar.ForRoot(r), Instrument.ByRoot(r), h.BigTrades, null));
}));
app.MapGet("/api/research/regime", (string? root, string? windows, int? hold) => Lab(() =>
{
    var r = string.IsNullOrWhiteSpace(root) ? "MNQ" : root.Trim().ToUpperInvariant();
    // Each window must be a bare integer from 5 to 720. NumberStyles.None rejects signs, and
    // TrimEntries has already removed the spaces. Duplicates are dropped after validation, so
    // "30,30,90" becomes [30, 90]. A value such as "," leaves no windows and fails the count
    // check. These ArgumentExceptions become 422 through Lab.
    var w = (windows ?? "90,30,180").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v is >= 5 and <= 720 ? v
            : throw new ArgumentException("Окно «" + x + "»: целое число дней от 5 до 720")).Distinct().ToList();
    if (w.Count is 0 or > 6) throw new ArgumentException("Окон — от одного до шести");
    var holdDays = hold ?? 30;
    if (holdDays is < 5 or > 365) throw new ArgumentException("Срок — целое число дней от 5 до 365");
    var h = lab.History(r);
    return Results.Ok(RegimeService.Analyze(r, h.Bars, h.Minutes, FuturesTester.Engine.Sessions.SessionCalendar.ForRoot(r),
        Instrument.ByRoot(r), h.BigTrades, new RegimeOptions(w, holdDays)));
}));
app.MapGet("/api/research/regime-states", (string? root) => Lab(() =>
{
    var r = string.IsNullOrWhiteSpace(root) ? "MNQ" : root.Trim().ToUpperInvariant();
    var h = lab.History(r);
    return Results.Ok(RegimeService.States(r, h.Bars, h.Minutes,
        FuturesTester.Engine.Sessions.SessionCalendar.ForRoot(r), Instrument.ByRoot(r), h.BigTrades));
}));
app.MapGet("/api/research/vp/scenarios", (string? root, string? from, string? to, string? sessions, string? minRR, string? maxRR,
    string? protect, CancellationToken cancel) => Lab(() =>
{
    var (r, query, bars, minutes, calendar, instrument) = VpInput(lab, root, from, to, sessions, minRR, maxRR, protect);
    return Results.Ok(VpScenarios.Analyze(r, query, bars, minutes, calendar, instrument, cancel));
}));
app.MapGet("/api/research/vp/scenarios/trades", (string? root, string? from, string? to, string? sessions, string? minRR, string? maxRR,
    string? protect, string? key, CancellationToken cancel) => Lab(() =>
{
    var (r, query, bars, minutes, calendar, instrument) = VpInput(lab, root, from, to, sessions, minRR, maxRR, protect);
    return Results.Ok(new
    {
        root = r, key, tickSize = (double)instrument.TickSize, generatedTo = query.To,
        trades = VpScenarios.Trades(r, query, (key ?? "").Trim(), bars, minutes, calendar, instrument, cancel)
    });
}));
var vpSwitches = new VpSwitchJob(lab, Path.Combine(labRoot, "vp-switches.json"));
app.MapGet("/api/research/vp/switches", () => Results.Ok(vpSwitches.Status()));
// Read from beside the binaries on every request, so editing the file takes effect without a
// restart.
app.MapGet("/api/research/vp/switches/rules", () => Results.Text(File.ReadAllText(
    Path.Combine(AppContext.BaseDirectory, "vp-stage1-rules.md")), "text/plain; charset=utf-8"));
app.MapPost("/api/research/vp/switches/run", () => Results.Ok(new
{
    started = vpSwitches.Start(), status = vpSwitches.Status()
}));
var vpStage2 = new VpStage2Job(lab, Path.Combine(labRoot, "vp-stage2.json"));
app.MapGet("/api/research/vp/stage2", () => Results.Ok(vpStage2.Status()));
app.MapGet("/api/research/vp/stage2/rules", () => Results.Text(File.ReadAllText(
    Path.Combine(AppContext.BaseDirectory, "vp-stage2-rules.md")), "text/plain; charset=utf-8"));
app.MapPost("/api/research/vp/stage2/run", () => Results.Ok(new
{
    started = vpStage2.Start(), status = vpStage2.Status()
}));
app.MapGet("/api/research/vp/mix", (string? root, string? from, string? to, string? sessions, string? minRR, string? maxRR,
    string? protect, string? inside, string? above, string? below, CancellationToken cancel) => Lab(() =>
{
    var (r, query, bars, minutes, calendar, instrument) = VpInput(lab, root, from, to, sessions, minRR, maxRR, protect);
    return Results.Ok(VpScenarios.Mix(r, query, bars, minutes, calendar, instrument, inside, above, below, cancel));
}));
app.MapGet("/api/research/vp/mix/rolling", (string? root, string? from, string? to, string? sessions, string? minRR, string? maxRR,
    string? protect, int? window, CancellationToken cancel) => Lab(() =>
{
    var (r, query, bars, minutes, calendar, instrument) = VpInput(lab, root, from, to, sessions, minRR, maxRR, protect);
    return Results.Ok(VpScenarios.Rolling(r, query, bars, minutes, calendar, instrument, window ?? 6, cancel));
}));
app.MapPost("/api/lab/{id:guid}/note", (Guid id, string tf, LabNoteRequest request) => LabAccountAction(lab, id, tf,
    (account, i) => account.SetNote(i, request.Trade, request.Note ?? new LabTradeNote())));
app.MapPost("/api/lab/{id:guid}/cancel", (Guid id, string tf) => LabAccountAction(lab, id, tf, (account, i) => account.Cancel(i)));
app.MapPost("/api/lab/{id:guid}/breakeven", (Guid id, string tf) => LabAccountAction(lab, id, tf, (account, i) => account.BreakEven(i)));
app.MapPost("/api/lab/{id:guid}/exit", (Guid id, string tf) => LabAccountAction(lab, id, tf, (account, i) => account.Exit(i)));
app.MapPost("/api/lab/{id:guid}/bracket", (Guid id, string tf, LabBracketRequest request) => LabAccountAction(lab, id, tf, (account, i) => account.ModifyBracket(i, request.Stop, request.Target)));
app.MapPost("/api/lab/{id:guid}/amend", (Guid id, string tf, LabAmendRequest request) => LabAccountAction(lab, id, tf,
    (account, i) => account.ModifyEntry(i, request.Price, request.Stop, request.Target, request.Quantity)));
app.MapPost("/api/lab/{id:guid}/strict", (Guid id, string tf, LabStrictRequest request) => LabAccountAction(lab, id, tf, (account, i) => account.SetStrict(i, request.On)));
app.MapPost("/api/lab/{id:guid}/reset", (Guid id, string tf) => LabAccountAction(lab, id, tf, (account, _) => account.Reset()));
app.MapPost("/api/lab/{id:guid}/rules", (Guid id, string tf, Dictionary<string, string> rules) =>
{
    AccountProfile profile;
    // The rules are parsed before the session is looked up, so invalid rules give 422 even for an
    // unknown session id.
    try { profile = AccountProfile.FromRequest(rules); }
    catch (ArgumentException e) { return Results.UnprocessableEntity(new { error = e.Message }); }
    return LabAccountAction(lab, id, tf, (account, _) => account.SetProfile(profile));
});
// The request carries slippage in percent, and the account stores a fraction: 0.05 becomes 0.0005.
app.MapPost("/api/lab/{id:guid}/coin-account", (Guid id, string tf, LabCoinAccountRequest request) =>
    LabAccountAction(lab, id, tf, (account, _) => account.SetCoinAccount(new LabCoinAccount(request.Deposit,
        request.Leverage, request.SlippagePercent / 100m))));
app.MapPost("/api/lab/{id:guid}/robot", (Guid id, string tf, LabRobotRequest request) =>
    LabAccountAction(lab, id, tf, (account, i) => account.SetRobot(i, string.IsNullOrWhiteSpace(request.Strategy) ? null : request.Strategy, account.Strict, request.Settings)));
app.MapGet("/api/lab/{id:guid}/levels", (Guid id, int? bodies, int? wicks, int? merge) => Lab(() =>
{
    var session = lab.Find(id);
    return session is null ? Results.NotFound() : Results.Ok(session.Levels(bodies ?? 3, wicks ?? 3, merge));
}));
app.MapPost("/api/quit", (IHostApplicationLifetime lifetime) =>
{
    // The 300 ms delay lets the "accepted" response leave before the host starts stopping.
    _ = Task.Run(async () =>
    {
        await Task.Delay(300);
        Supervised.Quit(lifetime);
    });
    return Results.Ok(new { accepted = true });
});
app.MapPost("/api/restart", (IHostApplicationLifetime lifetime) =>
{
    _ = Task.Run(async () =>
    {
        await Task.Delay(300);
        Restart(lifetime);
    });
    return Results.Ok(new { accepted = true });
});
// Takes the parent of the data folder. The trailing separator is trimmed first, so both
// "/x/repo/data" and "/x/repo/data/" give "/x/repo" rather than the data folder itself.
var repo = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(data)));
var updateUrl = Environment.GetEnvironmentVariable("FUTURES_TESTER_UPDATE_URL");
var updateChannel = Environment.GetEnvironmentVariable("FUTURES_TESTER_UPDATE_CHANNEL");
var updates = new UpdateService(
    repo,
    UpdateService.VersionOf(typeof(UpdateService).Assembly),
    Supervised.On && (OperatingSystem.IsWindows()
                      || Environment.GetEnvironmentVariable("FUTURES_TESTER_UPDATES") == "1"),
    string.IsNullOrEmpty(updateUrl) ? null : new Uri(updateUrl),
    null, null, null,
    string.IsNullOrEmpty(updateChannel) ? "release" : updateChannel);
updates.Install = () => _ = Task.Run(async () =>
{
    // Deferred by one second so the request that triggered installation can finish before the
    // supervisor takes over.
    await Task.Delay(1000);
    Supervised.Update(app.Lifetime);
});
app.MapGet("/api/update", () => Results.Ok(updates.Status()));
app.MapPost("/api/update/check", async () => { await updates.Check(); return Results.Ok(updates.Status()); });
app.MapPost("/api/update/start", () => { updates.Start(); return Results.Ok(updates.Status()); });
app.MapPost("/api/update/cancel", () => { updates.Cancel(); return Results.Ok(updates.Status()); });
app.MapPost("/api/update/dismiss", () => { updates.Dismiss(); return Results.Ok(updates.Status()); });
app.MapPost("/api/update/retry", async () => { await updates.Retry(); return Results.Ok(updates.Status()); });
// On Windows the licence URL variable is ignored and licensing is always on. Elsewhere licensing
// needs FUTURES_TESTER_LICENSE=1.
var licenseUrl = OperatingSystem.IsWindows() ? null : Environment.GetEnvironmentVariable("FUTURES_TESTER_LICENSE_URL");
var licenses = new LicenseService(repo,
    OperatingSystem.IsWindows() || Environment.GetEnvironmentVariable("FUTURES_TESTER_LICENSE") == "1",
    string.IsNullOrEmpty(licenseUrl) ? null : new Uri(licenseUrl),
    null, null, null, null, null);
// Arms the licence middleware registered near the top. This must stay before app.Run. Until this
// line runs, the gate lets every request through.
licenseGate = licenses;
var configDir = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "zentrader");
// The client file beside the binaries takes precedence over the one under ~/.config/zentrader.
// With neither present, Google sign-in routes answer 404.
var google = GoogleSignIn.FromFile(Path.Combine(AppContext.BaseDirectory, "google-client.json"))
    ?? GoogleSignIn.FromFile(Path.Combine(configDir, "google-client.json"));
app.MapGet("/api/license", () => Results.Ok(new { license = licenses.Status(), canSignIn = google is not null }));
app.MapPost("/api/license/check", async () =>
{
    await licenses.Check();
    return Results.Ok(new { license = licenses.Status(), canSignIn = google is not null });
});
app.MapPost("/api/license/signout", () => { licenses.SignOut(); return Results.Ok(new { license = licenses.Status() }); });
app.MapGet("/api/license/google", (HttpContext context) =>
google is null ? Results.NotFound()
    : Results.Redirect(google.Start($"http://127.0.0.1:{context.Request.Host.Port}/auth/google/back")));
app.MapGet("/auth/google/back", async (string? code, string? state, string? error) =>
{
    if (google is null) return Results.NotFound();
    if (error is not null)
        return Results.Redirect("/?signin=" + Uri.EscapeDataString("Вход отменён."));
    try
    {
        var (email, token) = await google.Finish(code, state);
        await licenses.SignIn(email, token);
        return Results.Redirect("/");
    }
    catch (Exception e)
    {
        Console.WriteLine("Вход Google: " + e.GetType().Name + ": " + e.Message);
        // An InvalidOperationException's own message is shown to the user. Every other failure
        // gets a fixed text, and the details go only to the console.
        string text = e switch
        {
            InvalidOperationException => e.Message,
            HttpRequestException or TaskCanceledException => "Нет связи с Google — попробуйте ещё раз.",
            IOException or UnauthorizedAccessException => "Не удалось сохранить вход на этом компьютере — попробуйте ещё раз.",
            _ => "Вход не удался — попробуйте ещё раз."
        };
        return Results.Redirect("/?signin=" + Uri.EscapeDataString(text));
    }
});
// Проверка доступа фоном: раз в сутки, а пока ответа нет — каждые две минуты.
if (licenses.Enabled) _ = Task.Run(async () =>
{
    var stop = app.Lifetime.ApplicationStopping;
    long? last = null;
    while (!stop.IsCancellationRequested)
    {
        var retry = licenses.State is "pending" or "offline";
        // Wakes every two minutes. It checks when the state is "pending" or "offline", on the
        // first pass, or once 24 h have passed since the last check that returned true. A false
        // result leaves `last` unchanged, so it is retried on the next wake. TickCount64 is
        // monotonic, so changing the wall clock does not shift the schedule.
        if (retry || (last is null || Environment.TickCount64 - last.Value >= (long)TimeSpan.FromDays(1).TotalMilliseconds))
        {
            try { if (await licenses.Check(stop)) last = Environment.TickCount64; }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Console.WriteLine("Лицензия: проверка — " + e.GetType().Name + ": " + e.Message); }
        }
        try { await Task.Delay(TimeSpan.FromMinutes(2), stop); }
        catch (OperationCanceledException) { break; }
    }
});
var licenseAdmin = new LicenseAdmin(configDir, null, null);
// Licence administration exists only off Windows, outside the supervisor, and when LicenseAdmin
// reports itself available. Otherwise its routes answer 404, as if absent.
var adminOn = !OperatingSystem.IsWindows() && !Supervised.On && licenseAdmin.Available;
app.MapGet("/api/admin/licenses", () =>
{
    if (!adminOn) return Results.NotFound();
    try { return Results.Ok(licenseAdmin.List().OrderByDescending(e => e.Changed)); }
    catch (Exception e) when (e is InvalidDataException or IOException)
    {
        return Results.UnprocessableEntity(new { error = e.Message });
    }
});
app.MapGet("/api/admin/licenses/config", () => adminOn
    ? Results.Ok(licenseAdmin.Config()) : Results.NotFound());
app.MapPost("/api/admin/licenses/config", async (LicenseConfig posted) =>
{
    if (!adminOn) return Results.NotFound();
    try
    {
        var saved = await licenseAdmin.PublishConfig(posted);
        return Results.Ok(saved);
    }
    catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException)
    {
        return Results.UnprocessableEntity(new { error = e.Message });
    }
});
app.MapPost("/api/admin/licenses", async (AdminLicenseRequest request) =>
{
    if (!adminOn) return Results.NotFound();
    if (string.IsNullOrWhiteSpace(request.Email))
        return Results.UnprocessableEntity(new { error = "Укажите почту." });
    try
    {
        // "set" and "extend" need Until as exactly yyyy-MM-dd. A missing value becomes "", whose
        // FormatException is caught below and returned as 422.
        return request.Action switch
        {
            "set" => Results.Ok(await licenseAdmin.Set(request.Email, request.Name, request.Note, request.Cme,
                DateOnly.ParseExact(request.Until ?? "", "yyyy-MM-dd"),
                null)),
            "publish" => Results.Ok(await licenseAdmin.Republish(request.Email)),
            "revoke" => Results.Ok(await licenseAdmin.Revoke(request.Email)),
            "restore" => Results.Ok(await licenseAdmin.Restore(request.Email)),
            "extend" => Results.Ok(await licenseAdmin.Extend(request.Email,
                DateOnly.ParseExact(request.Until ?? "", "yyyy-MM-dd"))),
            _ => Results.BadRequest(new { error = "Неизвестное действие" })
        };
    }
    catch (Exception e) when (e is ArgumentException or FormatException or InvalidOperationException or InvalidDataException or IOException)
    {
        return Results.UnprocessableEntity(new { error = e.Message });
    }
});
if (updates.Enabled) _ = Task.Run(async () =>
{
    var stop = app.Lifetime.ApplicationStopping;
    try { await Task.Delay(TimeSpan.FromSeconds(20), stop); } catch (OperationCanceledException) { return; }
    var last = DateTime.MinValue;
    while (!stop.IsCancellationRequested)
    {
        // `last` starts at MinValue, so the first pass after the 20 s warm-up always checks. It
        // advances only when the server actually answered. Otherwise the next wake, after 5 min if
        // AskSoon is set and after an hour if not, checks again.
        if (DateTime.UtcNow - last >= UpdateService.CheckEvery || updates.AskSoon)
        {
            try { await updates.Check(stop); } catch (OperationCanceledException) { break; }
            catch (Exception e) { Console.WriteLine("Обновление: проверка — " + e.GetType().Name + ": " + e.Message); }
            if (updates.Answered) last = DateTime.UtcNow;
        }
        try { await Task.Delay(updates.AskSoon ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(1), stop); }
        catch (OperationCanceledException) { break; }
    }
});
var tests = new TestService(data, r =>
{
    var h = lab.History(r);
    return (h.Bars, h.Minutes);
});
// Waits 10 s after start, then ticks every five minutes. Each tick's return value is passed back
// as `last`. A failing tick is logged and the loop carries on.
if (Supervised.On)     // только у надзирателя — прямой запуск часами тикать не должен
    _ = Task.Run(async () =>
    {
        DateTime? last = null;
        try { await Task.Delay(TimeSpan.FromSeconds(10), app.Lifetime.ApplicationStopping); }
        catch (OperationCanceledException) { return; }
        while (!app.Lifetime.ApplicationStopping.IsCancellationRequested)
        {
            try
            {
                last = tests.Coins.Tick(last, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                Console.WriteLine("Крипта: часы загрузки — " + e.GetType().Name + ": " + e.Message);
            }
            try { await Task.Delay(TimeSpan.FromMinutes(5), app.Lifetime.ApplicationStopping); }
            catch (OperationCanceledException) { return; }
        }
    });
app.MapGet("/api/test/strategies", () => Results.Ok(tests.Strategies()));
app.MapPost("/api/test/run", (TestRunRequest request) => Lab(() =>
    Results.Ok(tests.Run(request))));
app.MapPost("/api/test/describe", (Dictionary<string, string> settings) => Lab(() =>
    Results.Ok(tests.Describe(settings))));
app.MapPost("/api/test/chart", (TestChartRequest request) => Lab(() =>
    Results.Ok(tests.Chart(request))));
app.MapGet("/api/crypto/coins", (string q, int? limit) => Lab(() =>
    Results.Ok(tests.Coins.Search(q, limit ?? 12))));
app.MapGet("/api/crypto/coin", (string symbol) => Lab(() =>
    Results.Ok(tests.Coins.Progress(symbol))));
app.MapPost("/api/crypto/load", (CryptoLoadRequest request) => Lab(() =>
    Results.Ok(tests.Coins.Load(request.Symbol))));
app.MapGet("/api/crypto/tape-estimate", (string symbol, string from, string to) => Lab(() =>
    Results.Ok(tests.Coins.TapeEstimate(symbol, from, to))));
app.MapGet("/api/crypto/stored", () => Lab(() =>
    Results.Ok(tests.Coins.StoredSymbols())));
app.MapGet("/api/crypto/disk", () => Lab(() =>
    Results.Ok(tests.Coins.Disk())));
app.MapPost("/api/crypto/load-all", () => Lab(() =>
    Results.Ok(tests.Coins.LoadAll())));
app.MapPost("/api/crypto/stop-all", () => Lab(() =>
    Results.Ok(tests.Coins.StopAll())));
app.MapPost("/api/crypto/load-tape", (CryptoTapeRequest request) => Lab(() =>
    Results.Ok(tests.Coins.LoadTape(request.Symbol, request.From, request.To))));
app.MapPost("/api/test/optimize", (TestOptimizeRequest request) => Lab(() =>
{
    try { return Results.Ok(tests.OptimizeStart(request)); }
    catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
}));
app.MapGet("/api/test/optimize/{id}", (string id) =>
{
    var status = tests.OptimizeStatus(id);
    return status is null ? Results.NotFound() : Results.Ok(status);
});
app.MapPost("/api/test/optimize/{id}/stop", (string id) => Results.Ok(new { stopping = tests.OptimizeStop(id) }));
var discovery = new DiscoveryService(tests)
{
    Restart = () => Restart(app.Lifetime),
};
// Wired through a delegate because discovery is built from tests. It lets the test service see a
// running research job.
tests.ResearchRuns = () => discovery.Running;
app.MapPost("/api/discovery/start", (DiscoveryRequest request) => Lab(() =>
{
    try { return Results.Ok(discovery.Start(request)); }
    catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
}));
app.MapGet("/api/discovery/status", () => Lab(() => Results.Ok(discovery.Status())));
// Уже отсеянное по связке, инструменту и окну; нет — 404.
app.MapGet("/api/discovery/seen", (string strategy, string root, string? from, string? to) => Lab(() =>
{
    var seen = discovery.Seen(strategy, root, from, to);
    return seen is null ? Results.NotFound() : Results.Ok(seen);
}));
app.MapGet("/api/busy", () =>
{
    var queued = discovery.Queue.HasWork;
    return Results.Ok(new
    {
        busy = discovery.Running || queued || tests.Optimizing,
        kind = discovery.Running ? "research" : queued ? "queue" : tests.Optimizing ? "optimization" : null
    });
});
app.MapGet("/api/discovery/queue", () => Results.Ok(discovery.Queue.Read()));
app.MapPost("/api/discovery/queue", (QueueAddRequest request) => Lab(
    () => Results.Ok(new { added = discovery.Enqueue(request) })));
app.MapPost("/api/discovery/queue/clear", () => Results.Ok(new { removed = discovery.Queue.Clear() }));
app.MapPost("/api/discovery/stop", () => Results.Ok(new { stopping = discovery.Stop() }));
app.MapPost("/api/discovery/resume/{id}", (string id) => Lab(() =>
{
    try { return Results.Ok(discovery.Resume(id)); }
    catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
}));
app.MapGet("/api/discovery/runs", () => Lab(() => Results.Ok(discovery.Runs().Select(r => new
{
    r.Id, r.Strategy, r.Root, verdict = VerdictText(r.Verdict), r.StartedUtc, r.FinishedUtc, r.Summary
}))));
app.MapGet("/api/discovery/runs/{id}", (string id) => Lab(() =>
{
    var run = discovery.Run(id);
    return run is null ? Results.NotFound() : Results.Ok(run);
}));
app.MapGet("/api/discovery/runs/{id}/report", (string id) => Lab(() =>
{
    var text = discovery.ReportText(id);
    return text is null ? Results.NotFound() : Results.Text(text, "text/markdown; charset=utf-8");
}));
app.MapGet("/api/discovery/schedule", () => Results.Ok(discovery.Schedule()));
app.MapPost("/api/discovery/schedule", (DiscoverySchedule schedule) => Lab(() => Results.Ok(discovery.SetSchedule(schedule))));
app.MapGet("/api/news", (long from, long to, long cursor) => Lab(() =>
    Results.Ok(tests.NewsBetween(from, to, cursor))));
var cards = new CardStore(CardFolder.For(data));
app.MapGet("/api/cards", () => Results.Ok(cards.List()));
app.MapPost("/api/cards", (CardCreateRequest r) => Rule(() =>
    Results.Ok(cards.Create(r.Title))));
app.MapGet("/api/cards/{id}", (string id) => Rule(() => Results.Ok(cards.Get(id))));
app.MapPut("/api/cards/{id}", (string id, CardSaveRequest r) => Rule(() =>
    Results.Ok(cards.Save(id, new CardUpdate(r.Title, r.Status, r.Description ?? "",
        r.Rules ?? Array.Empty<CardRule>()), r.BaseUpdatedUtc))));
app.MapDelete("/api/cards/{id}", (string id) => Rule(() =>
{
    cards.Delete(id);
    return Results.Ok(new { deleted = true });
}));
app.MapPut("/api/cards/{id}/strategy", (string id, CardStrategyRequest r) => Rule(() =>
    Results.Ok(cards.Link(id, r.Strategy, name => tests.Modules.Find(name)?.InLibrary ?? false))));
app.MapPost("/api/cards/{id}/marks", (string id, CardMarkRequest r) => Rule(() =>
    Results.Ok(cards.AddMark(id, new("", r.Instrument ?? "", r.Tf ?? "", r.Ms, r.Text ?? "", default)))));
app.MapPut("/api/cards/{id}/marks/{markId}", (string id, string markId, CardTextRequest r) => Rule(() =>
{ cards.SetMarkText(id, markId, r.Text ?? ""); return Results.Ok(new { ok = true }); }));
app.MapDelete("/api/cards/{id}/marks/{markId}", (string id, string markId) => Rule(() =>
{ cards.DeleteMark(id, markId); return Results.Ok(new { ok = true }); }));
// Картинка приходит как data URL: файл кладётся в папку карточки.
app.MapPost("/api/cards/{id}/images", (string id, CardImageRequest r) => Rule(() =>
{
    // A null DataUrl gives -1 here, so StartsWith below is never reached with null. Only the part
    // after the first comma is decoded as base64. Bad base64 throws FormatException, which Rule
    // maps to 422.
    var comma = (r.DataUrl ?? "").IndexOf(',');
    if (comma < 0 || !r.DataUrl.StartsWith("data:image/", StringComparison.Ordinal))
        throw new ArgumentException("Нужна картинка (data URL)");
    return Results.Ok(cards.AddImage(id, Convert.FromBase64String(r.DataUrl[(comma + 1)..]), r.Caption ?? ""));
}));
app.MapPut("/api/cards/{id}/images/{imageId}", (string id, string imageId, CardTextRequest r) => Rule(() =>
{ cards.SetImageCaption(id, imageId, r.Text ?? ""); return Results.Ok(new { ok = true }); }));
app.MapDelete("/api/cards/{id}/images/{imageId}", (string id, string imageId) => Rule(() =>
{ cards.DeleteImage(id, imageId); return Results.Ok(new { ok = true }); }));
// Файл картинки отдаётся с диска карточки.
app.MapGet("/api/cards/{id}/images/{imageId}", (string id, string imageId) =>
{
    try
    {
        var path = cards.ImagePath(id, imageId);
        // Any path not ending in ".png" is served as image/jpeg.
        return File.Exists(path) ? Results.File(path, path.EndsWith(".png") ? "image/png" : "image/jpeg") : Results.NotFound();
    }
    catch (KeyNotFoundException) { return Results.NotFound(); }
});

// Reuses staticOptions so that index.html served for client-side routes also carries no-cache, the
// same as when it is served directly.
app.MapFallbackToFile("index.html", staticOptions);
app.Run();
// Returns whatever Environment.ExitCode holds after the host stops, so code that set it while
// quitting, restarting or updating decides the code the process exits with.
return Environment.ExitCode;

static (string Root, VpQuery Query, ContinuousSeries Bars, MinuteTape Minutes, SessionCalendar Calendar, Instrument Instrument) VpInput(
    LabCatalog lab, string? root, string? from, string? to, string? sessions, string? minRR, string? maxRR, string? protect)
{
    var r = string.IsNullOrWhiteSpace(root) ? "MNQ" : root.Trim().ToUpperInvariant();
    var h = lab.History(r);
    // The query's default end is the date of the last minute in the tape.
    var query = VpQuery.Parse(from, to, sessions, minRR, maxRR, h.Minutes.DayAt(h.Minutes.Count - 1).Date, protect);
    return (r, query, h.Bars, h.Minutes, SessionCalendar.ForRoot(r), Instrument.ByRoot(r));
}

static string VerdictText(DiscoveryVerdict verdict) => DiscoveryReport.VerdictText(verdict);

static void Restart(IHostApplicationLifetime lifetime) => Supervised.Restart(lifetime);

static string RepositoryRoot()
{
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "FuturesTester.sln")))
            return dir.FullName;
    throw new DirectoryNotFoundException("FuturesTester.sln not found above web application");
}

// A null tf means M1. With no action, this is a read and nothing is saved. With an action, the
// trade runs and the session is persisted.
static IResult LabAccountAction(LabCatalog lab, Guid id, string? tf, Action<LabAccount, int>? action) => Lab(() =>
{
    var session = lab.Find(id);
    if (session is null) return Results.NotFound();
    if (!Enum.TryParse<LabTimeframe>(tf ?? "M1", true, out var timeframe)) return Results.BadRequest(new { error = "Unknown timeframe" });
    if (action is null) return Results.Ok(session.Account(timeframe));
    return Persist(lab, id, Results.Ok(session.Trade(action, timeframe)));
});

// Receives a result that has already been computed. The save happens after the action succeeded
// and before the response is sent.
static IResult Persist(LabCatalog lab, Guid id, IResult result)
{
    lab.Save(id);
    return result;
}

// Maps card-store errors: a missing card or item gives 404, a CardConflictException gives 409, and
// bad input gives 422.
static IResult Rule(Func<IResult> call)
{
    try { return call(); }
    catch (KeyNotFoundException e) { return Results.NotFound(new { error = e.Message }); }
    catch (CardConflictException e) { return Results.Conflict(new { error = e.Message }); }
    catch (Exception e) when (e is ArgumentException or InvalidDataException or FormatException)
    {
        return Results.UnprocessableEntity(new { error = e.Message });
    }
}

// Blank means no end date. A non-empty value must be yyyy-MM-dd, or the ArgumentException becomes
// 422 through Lab.
static DateOnly? ParseUntil(string? text)
{
    if (string.IsNullOrWhiteSpace(text)) return null;
    if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        throw new ArgumentException("Конечная дата: YYYY-MM-DD");
    return date;
}

// 499 is not a standard HTTP status. It marks a request whose cancellation token fired. An undo
// conflict returns 409 with the actions and target time the client needs to confirm the undo.
static IResult Lab(Func<IResult> call)
{
    try { return call(); }
    catch (LabTradingException e) { return Results.UnprocessableEntity(new { error = e.Message }); }
    catch (LabUndoRequiredException e)
    {
        return Results.Conflict(new { error = e.Message, actions = e.Actions, targetMs = e.TargetMs });
    }
    catch (Exception e) when (e is InvalidDataException or ArgumentException or OverflowException)
    {
        return Results.UnprocessableEntity(new { error = e.Message });
    }
    catch (OperationCanceledException) { return Results.StatusCode(499); }
}
