using System.Globalization;
using System.Text.Json;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;
using FuturesTester.Statistics.Discovery;

namespace FuturesTester.Web;

/// <summary>
/// One discovery at a time, on its own background thread; status is read from disk and memory, so
/// a launched run survives a restart of the site.
/// </summary>
public sealed class DiscoveryService : IDisposable
{
    private readonly TestService _tests;
    private readonly string _dir;
    private readonly System.Threading.Timer _timer;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private CancellationTokenSource? _cancel;
    private Task? _task;
    private string? _id;
    private DiscoveryProgress? _progress;
    private readonly object _gate = new();
    /// <summary>Set by the host: restarts the site; null when it cannot.</summary>
    public Action? Restart { get; set; }
    public const int MinMonths = 18;
    private bool _resumed;
    private readonly DiscoveryQueue _queue;
    private readonly string _restartMark;

    public DiscoveryQueue Queue => _queue;

    public DiscoveryService(TestService tests)
    {
        _tests = tests;
        _dir = Path.Combine(Path.GetDirectoryName(RunRegistry.DefaultPath(tests.DataRoot))!, "discovery");
        Directory.CreateDirectory(_dir);
        _queue = new DiscoveryQueue(_dir);
        _restartMark = Path.Combine(Path.GetDirectoryName(_dir)!, "restart-wanted");
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));
    }

    public void Dispose()
    {
        _timer.Dispose();
        // Only signals the running thread; Dispose does not wait for it to finish.
        _cancel?.Cancel();
    }

    /// <summary>
    /// Null or finished tasks both mean idle.
    /// </summary>
    public bool Running => _task is { IsCompleted: false };

    public object Start(DiscoveryRequest request) => new { id = StartRun(request) };

    /// <summary>Launches and registers in one critical section, so a scheduler job cannot run twice.</summary>
    private string? StartRun(DiscoveryRequest request, string? jobId = null)
    {
        lock (_gate)
        {
            if (Running) throw new InvalidOperationException("Исследование уже идёт — дождитесь его или остановите");
            var id = UniqueId(_dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{request.Strategy}-{TestService.Root(request.Root)}");
            // A fresh run gets its own journal tag and a start stamp of now.
            request = ForNewRun(request, id, SessionCalendar.LastCoveredDate, DateTime.UtcNow);
            var context = Context(request, id);
            // The queue's own check runs inside the lock: if the job was already taken, nothing is
            // written or launched and null is returned, so a scheduler job never gets two run
            // folders.
            if (jobId != null && !_queue.Started(jobId, id, DateTime.UtcNow)) return null;
            // The folder and request.json are written before launch, because a restart finds cut
            // runs by the saved request.
            Directory.CreateDirectory(context.StateDir);
            // The frozen request is stored, not the raw one, so a resume keeps the period and
            // stamp chosen here.
            AtomicFile.WriteText(Path.Combine(context.StateDir, "request.json"), JsonSerializer.Serialize(request, Json));
            Launch(context);
            // Launch has just set _id to this run's folder name, which is the id built above.
            return _id!;
        }
    }

    /// <summary>
    /// Several roots x several strategies at once: they go into the queue and start one after
    /// another. An empty strategy list means every discoverable strategy; empty roots mean every
    /// known instrument.
    /// </summary>
    public IReadOnlyList<QueueJob> Enqueue(QueueAddRequest add)
    {
        // Empty or null lists fall back to every discoverable strategy or every root, so the batch
        // is the full cross product.
        var strategies = add.Strategies is { Count: > 0 } ? add.Strategies : [.. _tests.Modules.Discoverable];
        var roots = add.Roots is { Count: > 0 } ? add.Roots : [.. TestService.Roots];
        // Manual settings belong to one strategy's parameters, so they may not be spread across
        // several.
        if (add.Settings is { Count: > 0 } && strategies.Count > 1)
            throw new ArgumentException("Настройки «Теста вручную» — только для одной стратегии");
        var requests = strategies
            .SelectMany(strategy => roots.Select(root => new DiscoveryRequest(strategy, root, add.From, add.To, add.Settings, add.Accounts, add.Cores, null, null)))
            .ToList();
        // Reject a doomed request now rather than at its later start.
        foreach (var request in requests)
            Context(Freeze(request, SessionCalendar.LastCoveredDate, DateTime.UtcNow), "check");
        return _queue.Add(requests, SessionCalendar.LastCoveredDate, DateTime.UtcNow);
    }

    /// <summary>One pass of the daemon, as a pure choice: resume a cut run, restart the site if it
    /// asked, queue the night, start the next job. Resuming comes first: a run cut by a stop or a
    /// reboot is older than the queue and already owns a numbered folder.</summary>
    public static DiscoveryAction NextAction(bool running, bool cutRun, bool restartWanted, bool optimizing, bool nightDue, bool queued)
    {
        // While a run is busy only the nightly batch may still be queued, so a due night is not
        // lost; nothing else can start until the thread ends.
        if (running) return nightDue ? DiscoveryAction.QueueNight : DiscoveryAction.None;
        // Resuming and restarting wait while an optimization runs; queuing the night does not,
        // since it starts nothing.
        if (cutRun && !optimizing) return DiscoveryAction.ResumeCut;
        if (restartWanted && !optimizing) return DiscoveryAction.Restart;
        if (nightDue) return DiscoveryAction.QueueNight;
        // A queued job also waits for the optimization to finish, so two heavy jobs never share
        // the cores.
        return queued && !optimizing ? DiscoveryAction.StartNext : DiscoveryAction.None;
    }

    public bool Stop()
    {
        lock (_gate)
        {
            if (!Running) return false;
            if (_id != null)
            {
                // Marks the run as stopped by the trader, so it is not resumed on its own.
                File.WriteAllText(Path.Combine(RunDir(_id), "stopped"), DateTime.Now.ToString("O"));
                _queue.StoppedByTrader(_id);
            }
            // Cancel only signals; the thread ends when the runner observes the token.
            _cancel?.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Continues a stopped or interrupted run from its checkpoint, over the period frozen at its
    /// first launch.
    /// </summary>
    public object Resume(string id)
    {
        lock (_gate)
        {
            if (Running) throw new InvalidOperationException("Исследование уже идёт");
            var context = ResumeContext(id, DateTime.UtcNow);
            // Deleting the marker makes the run eligible for automatic resuming again if it is cut
            // later.
            File.Delete(Path.Combine(RunDir(id), "stopped"));
            _queue.Resumed(id);
            Launch(context);
            return new { id };
        }
    }

    /// <summary>The period a run continues over: the frozen one from the checkpoint, never the ledger's today.</summary>
    public DiscoveryContext ResumeContext(string id, DateTime nowUtc)
    {
        var request = JsonSerializer.Deserialize<DiscoveryRequest>(File.ReadAllText(Path.Combine(RunDir(id), "request.json")), Json)
            ?? throw new InvalidDataException("Нет запроса исследования");
        // Snap the window to the frozen one so today's data cannot extend this run.
        var state = Load(id);
        // A checkpoint whose period is empty or reversed is ignored, and the request's own dates
        // are used when both are present.
        if (state is { From: var f, To: var t } && f < t)
            request = request with
            {
                From = f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                To = t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
        else if (string.IsNullOrWhiteSpace(request.To) || string.IsNullOrWhiteSpace(request.From))
            throw new InvalidDataException("У этого исследования не сохранён период — продолжить нельзя, запустите заново");
        // runsBefore = now lets a resumed campaign see its own journal rows written before the
        // cut.
        return Context(request, id, nowUtc);
    }

    public object Status()
    {
        // With nothing launched in this process, the newest run on disk is shown.
        var id = _id ?? Runs().FirstOrDefault()?.Id;
        return new
        {
            running = Running,
            id,
            progress = Running ? _progress : null,
            state = id is null ? null : Load(id),
            report = id is null ? null : Report(id),
            schedule = Schedule(),
            machine = new { cores = Environment.ProcessorCount, auto = TestService.Recommended(TestService.PerformanceCores(), Environment.ProcessorCount) }
        };
    }

    /// <summary>
    /// Folders without a readable state are dropped, so half-written runs never reach the list.
    /// </summary>
    public IReadOnlyList<DiscoveryState> Runs() => Directory.EnumerateDirectories(_dir)
        .Select(d => Path.GetFileName(d))
        .Select(Load)
        .OfType<DiscoveryState>()
        .OrderByDescending(s => s.StartedUtc)
        .ToArray();

    public object? Run(string id)
    {
        var state = Load(id);
        return state is null ? null : new { state, report = Report(id) };
    }

    public string? ReportText(string id)
    {
        var path = Report(id);
        return path is null ? null : AtomicFile.ReadAllText(path);
    }

    public DiscoverySchedule Schedule()
    {
        var path = Path.Combine(_dir, "schedule.json");
        // Missing or null-deserialized files both give a disabled schedule at 02:00.
        return File.Exists(path) ? JsonSerializer.Deserialize<DiscoverySchedule>(AtomicFile.ReadAllText(path), Json) ?? new(false, "02:00", null, null, null) : new(false, "02:00", null, null, null);
    }

    public DiscoverySchedule SetSchedule(DiscoverySchedule schedule)
    {
        if (!TimeOnly.TryParseExact(schedule.Time, "H:mm", out _)) throw new ArgumentException("Время запуска: часы:минуты, например 02:00");
        if (schedule.Enabled && schedule.Jobs.Count == 0)
            throw new ArgumentException("Для ночного запуска нужна стратегия и настройки");
        // Each job is built once as a check, so an impossible job is refused when saved rather
        // than at night.
        foreach (var job in schedule.Jobs) Context(job, "check");
        // The stored last run date is kept, so saving a schedule does not make tonight's batch due
        // again.
        var saved = schedule with { LastRunDate = Schedule().LastRunDate };
        AtomicFile.WriteText(Path.Combine(_dir, "schedule.json"), JsonSerializer.Serialize(saved, Json));
        return saved;
    }

    /// <summary>
    /// The validation period as the run was started: an empty end is the data as it ends at that
    /// moment, not the day a later launch happens to try; an end past the data is clamped to it.
    /// </summary>
    public static DiscoveryRequest Freeze(DiscoveryRequest request, DateOnly lastCovered, DateTime nowUtc)
    {
        // An empty end becomes the last covered day; a later end is clamped, e.g. To 2099-01-01
        // with data ending earlier becomes that data end.
        var to = string.IsNullOrWhiteSpace(request.To) ? lastCovered.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : request.To;
        // An unparsable end is left as it is here and rejected later by PeriodOf.
        if (DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end) && end > lastCovered)
            to = lastCovered.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return request with
        {
            From = string.IsNullOrWhiteSpace(request.From) ? "2020-01-02" : request.From,
            To = to,
            Started = request.Started ?? nowUtc.ToString("O", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// An empty end is the data as it ends at the moment the period is taken, not the calendar
    /// day of the run. A start before the instrument's first data day is moved up to that day.
    /// </summary>
    public static (DateOnly From, DateOnly To) PeriodOf(DiscoveryRequest request, DateOnly? firstData = null)
    {
        var (from, to) = TestService.Period(request.From ?? "2020-01-02", request.To ?? SessionCalendar.LastCoveredDate.ToString("yyyy-MM-dd"));
        if (firstData is { } first && from < first) from = first;
        if (to < from) throw new ArgumentException($"Период {from:dd.MM.yyyy} – {to:dd.MM.yyyy}: конец раньше начала");
        // The period must cover at least MinMonths whole months counted inclusively: 18 months
        // from the start must not pass the day after the end.
        if (from.AddMonths(MinMonths) > to.AddDays(1))
            throw new ArgumentException($"Период {from:dd.MM.yyyy} – {to:dd.MM.yyyy} короче {MinMonths} месяцев: на обучение осталось бы меньше 11 месяцев, проверке не на чем выбирать");
        // The split breaks on periods too short for it: the service has to say so, not the run thread.
        var criteria = new DiscoveryCriteria(100, 0.5, 0.5, 0.05, 24, 6, 6, 0.6, 0.5, 2, 0.6, 0.5, 3, 0.05, 0.1, "60/20/20", 300, 4);
        // Only for the exception: the split throws ArgumentException on a period it cannot cut,
        // which surfaces here to the caller instead of inside the background thread.
        ForwardSplit.Parse(criteria.Split).Split(from, to);
        return (from, to);
    }

    /// <summary>
    /// The periods a discovery of this strategy and root would use, and which of its validation
    /// and forward windows were already seen in the journal or in earlier runs. Null when the
    /// strategy has no discovery plan.
    /// </summary>
    public object? Seen(string strategy, string rootText, string? fromText = null, string? toText = null)
    {
        var root = TestService.Root(rootText);
        var plan = _tests.Modules.Find(strategy)?.Plan;
        if (plan is null) return null;
        // The same window the run would freeze.
        var request = Freeze(new DiscoveryRequest(strategy, root, Blank(fromText), Blank(toText), null, null, null, null, null), SessionCalendar.LastCoveredDate, DateTime.UtcNow);
        DateOnly from, to;
        try { (from, to) = PeriodOf(request, FirstDataDay(root)); }
        catch (ArgumentException ex) { return new { error = ex.Message }; }
        var nowUtc = DateTime.UtcNow;
        var shown = Viewed(plan, root, nowUtc, nowUtc, null);
        var criteria = new DiscoveryCriteria(100, 0.5, 0.5, 0.05, 24, 6, 6, 0.6, 0.5, 2, 0.6, 0.5, 3, 0.05, 0.1, "60/20/20", 300, 4);
        var periods = ForwardSplit.Parse(criteria.Split).Split(from, to);
        var (wfTrain, wfTest, wfStep) = criteria.WalkForwardFor(from, to);
        var seenIn = ToRange(shown.SeenIn(periods.FinalFrom!.Value, periods.FinalTo!.Value, false));
        var seenForward = ToRange(shown.SeenIn(periods.ForwardFrom, periods.ForwardTo, true));
        return new
        {
            from, to,
            discovery = new { from = periods.BackFrom, to = periods.BackTo },
            validation = new { from = periods.FinalFrom, to = periods.FinalTo },
            forward = new { from = periods.ForwardFrom, to = periods.ForwardTo },
            seenIn, seenForward,
            // Named by the validation window when it was seen, else by the forward one.
            seenBy = DiscoveryPlan.Words(seenIn == null
                ? shown.Touching(periods.ForwardFrom, periods.ForwardTo, true)
                : shown.Touching(periods.FinalFrom!.Value, periods.FinalTo!.Value, false)),
            walkForward = new
            {
                train = wfTrain,
                test = wfTest,
                windows = DiscoveryCriteria.WalkForwardWindows(periods.BackFrom, periods.ForwardTo, wfTrain, wfStep),
                route = wfTrain == criteria.WfTrainMonths && wfTest == criteria.WfTestMonths && wfStep == criteria.WfStepMonths
            },
            minTradesBack = criteria.MinTradesBack,
            backTradesGuess = BackTradesGuess(strategy, root, periods.BackFrom, periods.BackTo, criteria)
        };
    }

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// The market's first candle day across its loaded contracts. Null when the market has no
    /// history at all.
    /// </summary>
    private DateOnly? FirstDataDay(string root)
    {
        long? first = null;
        foreach (var bars in _tests.Bars(root).Values)
        {
            // Empty contracts are skipped; with no bars at all the result is null and no start
            // clamping happens.
            if (bars.Length == 0) continue;
            if (first is null || bars[0].OpenTimeMs < first.Value) first = bars[0].OpenTimeMs;
        }
        // The first bar's UTC time is shifted by seven hours before taking the day, so the day
        // boundary follows that offset rather than UTC midnight.
        return first is { } ms ? DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.AddHours(7)) : default(DateOnly?);
    }

    /// <summary>
    /// The discovery plus forward windows of earlier finished runs of the same strategy on the
    /// same market, started before the given moment; the excepted run is not one of them.
    /// </summary>
    public static IReadOnlyList<DiscoverySeen> PriorRuns(IEnumerable<DiscoveryState> runs, string strategy, string root, DateTime beforeUtc, string? exceptId)
    {
        var split = ForwardSplit.Parse(new DiscoveryCriteria(100, 0.5, 0.5, 0.05, 24, 6, 6, 0.6, 0.5, 2, 0.6, 0.5, 3, 0.05, 0.1, "60/20/20", 300, 4).Split);
        var list = new List<DiscoverySeen>();
        foreach (var run in runs.Where(r => {
            if (r.Strategy != strategy) return false;
            // Only finished work counts: at least one done step and a valid period; the run asking
            // is excluded by its id so it does not mark its own windows as seen.
            return Instrument.SameMarket(r.Root, root) && r.Id != exceptId && r.StartedUtc < beforeUtc && r.Done.Count > 0 && r.From < r.To;
        }))
        {
            SplitPeriods periods;
            // A run the criterion no longer pieces together has nothing to say about this one.
            try { periods = split.Split(run.From, run.To); }
            catch (ArgumentException) { continue; }
            list.Add(new(periods.BackFrom, periods.ForwardTo, $"подбор и форвард прошлой проверки{DiscoveryPlan.On(run.Root, root)} от {run.StartedUtc.ToLocalTime():dd.MM.yyyy}", false));
        }
        return list;
    }

    /// <summary>
    /// The plan with every window already seen: the journal's rows written before journalBefore
    /// (exceptCode leaves out a campaign's own rows) and earlier runs started before runsBefore.
    /// </summary>
    private DiscoveryPlan Viewed(DiscoveryPlan plan, string root, DateTime journalBefore, DateTime runsBefore, string? exceptId, string? exceptCode = null)
    {
        var own = plan.WithViewed(_tests.Registry, root, journalBefore, exceptCode);
        return own with
        {
            Seen =
            [
                .. own.Seen ?? [],
                .. PriorRuns(Runs(), plan.Strategy, root, runsBefore, exceptId),
            ]
        };
    }

    /// <summary>
    /// An estimate of the discovery trades over the given period: the latest run of the same
    /// strategy and root, its discovery trades per day scaled to this period's days.
    /// </summary>
    private object? BackTradesGuess(string strategy, string root, DateOnly from, DateOnly to, DiscoveryCriteria criteria)
    {
        // Runs is sorted newest first, so the latest matching run with picked trades is used; root
        // is compared exactly here, unlike the same-market match of PriorRuns.
        var prior = Runs().FirstOrDefault(r =>
            r.Strategy == strategy && r.Root == root
            && r.Picked is { BackTrades: > 0 }
            && r.From < r.To);
        if (prior is null) return null;
        SplitPeriods periods;
        // A saved state that no longer pieces together is just "no estimate to show".
        try { periods = ForwardSplit.Parse(criteria.Split).Split(prior.From, prior.To); }
        catch (ArgumentException) { return null; }
        // Example: 120 discovery trades over a 400-day discovery window give 0.3 per day; a
        // 200-day window is then guessed at 60. Both day counts are inclusive.
        var perDay = (double)prior.Picked!.BackTrades / (periods.BackTo.DayNumber - periods.BackFrom.DayNumber + 1);
        var guess = (int)Math.Round(perDay * (to.DayNumber - from.DayNumber + 1));
        return new { guess, priorStartedUtc = prior.StartedUtc };
    }

    private static DateTime StartedUtc(DiscoveryRequest request, string id)
    {
        // RoundtripKind keeps the stored offset, and the result is always UTC.
        if (request.Started != null)
            return DateTime.Parse(request.Started, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
        // A run without a stamp: the id carries the local launch time.
        return DateTime.TryParseExact(id[..Math.Min(15, id.Length)], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var local) ? local.ToUniversalTime() : DateTime.UtcNow;
    }

    private void Launch(DiscoveryContext context)
    {
        _cancel = new CancellationTokenSource();
        _id = Path.GetFileName(context.StateDir);
        _progress = new DiscoveryProgress("Запуск", 0, 0, null, null);
        var token = _cancel.Token;
        // Progress is written straight into the field from the run thread; Status reads whatever
        // value was last set.
        var progress = new Inline(value => _progress = value);
        _task = Task.Run(() =>
        {
            var id = Path.GetFileName(context.StateDir);
            try
            {
                var state = DiscoveryRunner.Run(context, token, progress);
                // Only a no-trades rejection keeps its summary as the queue's reason; other
                // verdicts store none.
                _queue.Finished(id, state.Verdict.ToString(), state.Verdict == DiscoveryVerdict.RejectedNoTrades ? state.Summary : null, DateTime.UtcNow);
                Notify(state);
                // A batch's queue banner, summed over the jobs that ended - one of a night's many singles stays silent.
                var banner = _queue.BatchSummary(id);
                // Null when the job was not part of a batch or the batch is still going, so single
                // jobs send one message only.
                if (banner != null) Notify(banner);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure ends the job as Error so it does not come back each minute.
                _queue.Finished(id, "Error", ex.Message, DateTime.UtcNow);
                Console.Error.WriteLine($"Discovery {id}: {ex}");
            }
        });
    }

    public DiscoveryContext Context(DiscoveryRequest request, string id, DateTime? runsBefore = null)
    {
        var root = TestService.Root(request.Root);
        var (from, to) = PeriodOf(request, FirstDataDay(root));
        var module = _tests.Modules.Get(request.Strategy);
        var started = StartedUtc(request, id);
        var own = module.Plan ?? throw new ArgumentException("Для стратегии «" + request.Strategy + "» нет плана исследования");
        // Only a request tagged with this very run's id counts as a campaign; a copied tag from
        // another run falls back to null and the generic "web" marker.
        var tag = request.Journal == JournalTag(id) ? request.Journal : null;
        // A campaign's own journal rows count up to the given moment; anything else only up to its start.
        var viewed = Viewed(own, root, tag == null ? started : runsBefore ?? started, runsBefore ?? started, id, tag);
        // The dependent settings completed for this root exactly as a manual test would.
        var settings = new Dictionary<string, string>(module.StartFrom(request.Settings));
        _tests.Build(request.Strategy, settings, root);
        // No accounts in the request means the single default profile, so a run always has at
        // least one account.
        var accounts = (request.Accounts is { Count: > 0 } list ? list.Select(AccountProfile.FromRequest) : [AccountProfile.LucidFlex50k]).ToArray();
        return new DiscoveryContext(
            request.Strategy, root, _tests.Bars(root), settings,
            additions => _tests.Build(request.Strategy, additions, root),
            (s, account) =>
            {
                var slippage = module.SlippageTicks(s);
                // Entry and exit slippage are the same module value for the given settings.
                return new RunSettings(root, Instrument.ByRoot(root), 0.50m, slippage, slippage, DailyLossMode.Research, account);
            }, from, to, _tests.Registry, tag ?? "web", accounts,
            TestService.Cores(request.Cores, Environment.ProcessorCount, TestService.PerformanceCores()),
            new DiscoveryCriteria(100, 0.5, 0.5, 0.05, 24, 6, 6, 0.6, 0.5, 2, 0.6, 0.5, 3, 0.05, 0.1, "60/20/20", 300, 4),
            viewed,
            RunDir(id),
            request.Settings is { Count: > 0 } ? "настройки вкладки «Тест стратегии»" : "настройки по умолчанию",
            tag == null ? null : () => Viewed(own, root, DateTime.UtcNow, DateTime.UtcNow, id, tag));
    }

    public static string UniqueId(string dir, string id)
    {
        var candidate = id;
        // Suffixes start at 2: a second run in the same second becomes "id-2", then "id-3".
        for (var suffix = 2; Directory.Exists(Path.Combine(dir, candidate)); suffix++)
            candidate = $"{id}-{suffix}";
        return candidate;
    }

    /// <summary>
    /// A request entering a new run: drops a stamp carried over from an earlier run and tags the
    /// journal with this run's id, so the period is resolved now.
    /// </summary>
    public static DiscoveryRequest ForNewRun(DiscoveryRequest request, string id, DateOnly lastCovered, DateTime nowUtc) =>
        Freeze(request with { Started = null, Journal = JournalTag(id) }, lastCovered, nowUtc);

    /// <summary>The run's own discovery rows in the journal: the marker is the campaign's id, not the strategy's name.</summary>
    public static string JournalTag(string id) => "discovery:" + id;

    /// <summary>A run's folder name must be a plain id, never a path.</summary>
    private string RunDir(string id)
    {
        // Only letters, digits, '-' and '_' are allowed, so no separator or ".." can reach
        // Path.Combine.
        if (id.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_')) throw new ArgumentException("Неверный номер исследования");
        return Path.Combine(_dir, id);
    }

    private DiscoveryState? Load(string id)
    {
        try
        {
            var path = DiscoveryRunner.StatePath(RunDir(id));
            return File.Exists(path) ? DiscoveryState.FromJson(AtomicFile.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            // A half-written or clobbered checkpoint is nothing to show, not a request to fail.
            return null;
        }
    }

    private string? Report(string id)
    {
        var path = Path.Combine(RunDir(id), "report.md");
        return File.Exists(path) ? path : null;
    }

    private void Tick()
    {
        try
        {
            lock (_gate)
            {
                DiscoveryState? cut = null;
                // Reconciling and looking for a cut run happen once per process, on the first idle
                // tick after start.
                if (!Running && !_resumed)
                {
                    // A run that was in the queue when the app died is re-queued, never started twice.
                    _resumed = true;
                    // Jobs marked running with no state on disk are re-queued; those whose state
                    // has a verdict are closed with it.
                    Reconcile();
                    // Only a run cut short: no verdict yet, a saved request, and not stopped by the trader.
                    cut = Runs().FirstOrDefault(s => s.Verdict == DiscoveryVerdict.None
                        && File.Exists(Path.Combine(RunDir(s.Id), "request.json"))
                        && !File.Exists(Path.Combine(RunDir(s.Id), "stopped")));
                }
                var schedule = Schedule();
                var now = DateTime.Now;
                var today = now.ToString("yyyy-MM-dd");
                // The nightly batch is due only within thirty minutes after the set time and once
                // per night, dated by the local day its half hour opens; a site down through that
                // half hour skips the night.
                var due = schedule.Enabled && schedule.Jobs.Count > 0
                    && TimeOnly.TryParseExact(schedule.Time, "H:mm", out var start)
                    && TimeOnly.FromDateTime(now) - start <= TimeSpan.FromMinutes(30)
                    && schedule.LastRunDate != (today = now.Subtract(TimeOnly.FromDateTime(now) - start).ToString("yyyy-MM-dd"));
                var job = _queue.Next();
                // A restart counts only when the host supplied a way to restart; otherwise the
                // mark stays on disk.
                var action = NextAction(Running, cut != null, File.Exists(_restartMark) && Restart != null, _tests.Optimizing, due, job != null);
                switch (action)
                {
                    case DiscoveryAction.ResumeCut:
                        // NextAction only names this run when no optimization holds the CPU.
                        Resume(cut!.Id);
                        break;
                    case DiscoveryAction.Restart:
                        // The mark is deleted before restarting so the new process does not
                        // restart again.
                        File.Delete(_restartMark);
                        Console.Error.WriteLine("Discovery: restarting the site for the new quotes");
                        Restart!();
                        break;
                    case DiscoveryAction.QueueNight:
                        // The night the schedule says is a batch, and it waits in the queue
                        _queue.Add(schedule.Jobs, SessionCalendar.LastCoveredDate, DateTime.UtcNow);
                        // LastRunDate is written right after queuing so the next tick within the
                        // half hour does not queue the night again.
                        AtomicFile.WriteText(Path.Combine(_dir, "schedule.json"), JsonSerializer.Serialize(schedule with { LastRunDate = today }, Json));
                        break;
                    case DiscoveryAction.StartNext:
                        // A job the request no longer fits (a period that ran out, a retired profile)
                        // leaves the queue with its reason, instead of returning every minute.
                        try { StartRun(job!.Request, job.Id); }
                        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException or FileNotFoundException)
                        { _queue.Refused(job!.Id, ex.Message, DateTime.UtcNow); }
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException or InvalidOperationException or InvalidDataException)
        {
            Console.Error.WriteLine("Discovery: " + ex.Message);
        }
    }

    /// <summary>The state a run found on disk, if it finished, decides whether its job ended or is re-queued.</summary>
    private void Reconcile()
    {
        foreach (var job in _queue.Read().Jobs.Where(j => j.State == "running" && j.RunId != null))
        {
            var state = Load(job.RunId!);
            if (state is null) _queue.Requeue(job.Id);
            else if (state.Verdict != DiscoveryVerdict.None)
                _queue.Finished(job.RunId!, state.Verdict.ToString(), state.Verdict == DiscoveryVerdict.RejectedNoTrades ? state.Summary : null, DateTime.UtcNow);
        }
    }

    private void Notify(DiscoveryState st) => Notify($"Исследование {st.Strategy} {st.Root}: {DiscoveryReport.VerdictText(st.Verdict)}.\n{st.Summary}");

    private void Notify(string text)
    {
        var path = Path.Combine(_dir, "notify.json");
        // Without the settings file no message is sent and nothing is logged.
        if (!File.Exists(path)) return;
        try
        {
            var cfg = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            // Both botToken and chatId are required; a partial config sends nothing.
            if (cfg is null || !cfg.TryGetValue("botToken", out var tok) || !cfg.TryGetValue("chatId", out var chat)) return;
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.PostAsync($"https://api.telegram.org/bot{tok}/sendMessage", new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["chat_id"] = chat,
                ["text"] = text
            })).Wait();
        }
        catch (Exception ex) { Console.Error.WriteLine("Discovery notify: " + ex.Message); }
    }

    /// <summary>A seen window as a from/to pair, or null.</summary>
    internal static object? ToRange((DateOnly From, DateOnly To)? r) =>
        r is { } w ? new { from = w.From, to = w.To } : null;

    private sealed class Inline : IProgress<DiscoveryProgress>
    {
        private readonly Action<DiscoveryProgress> _report;
        public Inline(Action<DiscoveryProgress> report) => _report = report;
        public void Report(DiscoveryProgress value) => _report(value);
    }
}
