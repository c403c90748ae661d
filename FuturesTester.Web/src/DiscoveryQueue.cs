using System.IO;
using System.Text.Json;
using FuturesTester.Data.Storage;
using FuturesTester.Statistics.Discovery;

namespace FuturesTester.Web;

/// <summary>
/// Очередь проверок, записанная на диск: её собирают <b>кнопкой</b> на странице итого, а проверки
/// идут <b>одна за другой</b>.
///
/// Живёт файлом, а не в памяти сайта: закроешь страницу или обновишь программу — очередь не потеряется.
/// Файл меняется под замком и пишется атомарно.
/// </summary>
public sealed class DiscoveryQueue
{
    public const string Waiting = "waiting";    // ждёт своей очереди
    public const string Running = "running";    // сейчас в работе
    public const string Done = "done";          // финал получен
    public const string Failed = "failed";      // отказ — не влезло / не сошлось
    public const string Stopped = "stopped";    // прервана паузой

    /// <summary>Сколько завершённых заданий держать в очереди.</summary>
    private const int KeepFinished = 60;

    private readonly string _path;
    private readonly object _gate = new();

    public DiscoveryQueue(string dir) => _path = Path.Combine(dir, "queue.json");

    public QueueState Read()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return new QueueState(false, new List<QueueJob>());
            try
            {
                // Повреждённый файл не затирается: копия рядом, разбираться отдельно.
                return JsonSerializer.Deserialize<QueueState>(
                    AtomicFile.ReadAllText(_path), Json)
                    ?? throw new JsonException("пустой файл");
            }
            catch (JsonException e)
            {
                var keep = _path + ".broken";
                // An existing .broken copy is never overwritten, so it keeps the first damaged
                // version that was found.
                if (!File.Exists(keep)) File.Copy(_path, keep);
                // Every caller except HasWork gets this exception and stops; HasWork turns it into
                // "no work", so the queue stays idle until the file is repaired.
                throw new InvalidDataException(
                    $"Файл очереди повреждён ({e.Message}); копия — {keep}. " +
                    "Очередь остановлена до восстановления файла.");
            }
        }
    }

    /// <summary>
    /// Добавляет в конец проверки — каждую не глубже того, до чего досчитана стратегия.
    ///
    /// Одинаковые не берутся повторно: та же стратегия на том же корне, что уже ждёт своей очереди, — она и есть.
    /// </summary>
    public IReadOnlyList<QueueJob> Add(IEnumerable<DiscoveryRequest> requests, DateOnly lastCovered, DateTime nowUtc)
    {
        lock (_gate)
        {
            var q = Read();
            var batch = nowUtc.ToString("yyyyMMdd-HHmmss");
            var added = new List<QueueJob>();
            foreach (var request in requests)
            {
                var frozen = DiscoveryService.Freeze(request with { Root = TestService.Root(request.Root) }, lastCovered, nowUtc) with { Started = null };
                // A duplicate is checked only against Waiting jobs, including ones added earlier
                // in this same call; a running or finished job with the same strategy and root
                // does not block re-adding it.
                if (q.Jobs.Concat(added).Any(j => j.State == Waiting && j.Request.Strategy == frozen.Strategy && j.Request.Root == frozen.Root))
                    continue;
                added.Add(new QueueJob(
                    $"{batch}-{q.Jobs.Count + added.Count + 1}", batch, frozen, Waiting, nowUtc.ToString("O")));
            }
            // Добавление снимает паузу: очередь идёт дальше сама.
            Write(q with { Paused = false, Jobs = q.Jobs.Concat(added).ToList() });
            return added;
        }
    }

    /// <summary>Следующее в очереди — или <c>null</c>, если постоять на месте велела пауза.</summary>
    public QueueJob? Next() => Read() is { Paused: false } q
        ? q.Jobs.FirstOrDefault(j => j.State == Waiting) : null;

    /// <summary>Есть ли следующее к запуску.</summary>
    public bool HasWork
    {
        get
        {
            try
            {
                var q = Read();
                return !q.Paused && q.Jobs.Any(j => j.State == Waiting);
            }
            catch (InvalidDataException) { return false; }
        }
    }

    public bool Started(string jobId, string runId, DateTime nowUtc)
    {
        lock (_gate)
        {
            var q = Read();
            // Only a Waiting job can be started, so a job that was cleared or already taken
            // returns false and its run should not go ahead.
            if (!q.Jobs.Any(j => j.Id == jobId && j.State == Waiting))
                return false;
            Write(q with { Jobs = q.Jobs.Select(j => j.Id != jobId ? j
                : j with { State = Running, RunId = runId, StartedUtc = nowUtc.ToString("O") }).ToList() });
            return true;
        }
    }

    public void Requeue(string jobId) => Update(j => j.Id == jobId, j => j with
    {
        State = Waiting, RunId = null, StartedUtc = null,
    });

    /// <summary>
    /// Stopped jobs are included so that a run paused by the trader, which then completes or fails,
    /// still records its verdict.
    /// </summary>
    public void Finished(string runId, string verdict, string? error, DateTime nowUtc) => Update(j => j.RunId == runId
        && j.State is Running or Stopped, j => j with
    {
        State = error is null ? Done : Failed, Verdict = verdict, Error = error, FinishedUtc = nowUtc.ToString("O"),
    });

    /// <summary>Задание отказало до запуска прогона.</summary>
    public void Refused(string jobId, string error, DateTime nowUtc) => Update(j => j.Id == jobId, j => j with
    {
        State = Failed, Error = error, FinishedUtc = nowUtc.ToString("O"),
    });

    /// <summary>
    /// Прогон прерван тем, кто смотрит сайт: очередь встаёт на паузу, а идущее задание этого прогона
    /// помечается остановленным.
    /// </summary>
    public void StoppedByTrader(string runId)
    {
        lock (_gate)
        {
            var q = Read();
            // An unknown runId leaves the file as it is and does not pause the queue.
            if (!q.Jobs.Any(j => j.RunId == runId)) return;
            Write(q with
            {
                Paused = true, Jobs = q.Jobs.Select(x => x.RunId == runId && x.State == Running
                    ? x with { State = Stopped } : x).ToList(),
            });
        }
    }

    /// <summary>Прогон возобновлён: пауза снята, его задание снова в работе.</summary>
    public void Resumed(string runId)
    {
        lock (_gate)
        {
            var q = Read();
            if (!q.Jobs.Any(j => j.RunId == runId)) return;
            Write(q with
            {
                Paused = false,
                Jobs = q.Jobs.Select(x => x.RunId == runId ? x with { State = Running } : x).ToList(),
            });
        }
    }

    /// <summary>
    /// Пакетный итог — только когда в пакете больше одной проверки и все они кончились;
    /// иначе <c>null</c>.
    /// </summary>
    public string? BatchSummary(string runId)
    {
        var q = Read();
        var job = q.Jobs.FirstOrDefault(j => j.RunId == runId);
        if (job is null) return null;
        var batch = q.Jobs.Where(j => j.Batch == job.Batch).ToList();
        // Stopped counts as unfinished, so a paused batch gets no summary until each of its jobs
        // ends as Done or Failed.
        if (batch.Count < 2 || batch.Any(j => j.State is Waiting or Running or Stopped)) return null;
        return $"Очередь проверок ({batch.Count}) прошла:\n" + string.Join("\n", batch.Select(j =>
            j.Request.Strategy + " " + j.Request.Root + ": " + (j.State == Failed ? "ошибка — " + j.Error
            : Enum.TryParse<DiscoveryVerdict>(j.Verdict, out var v) ? DiscoveryReport.VerdictText(v) : j.Verdict)));
    }

    /// <summary>Убирает из очереди всё ждущее и снимает паузу; возвращает, сколько убрано.</summary>
    public int Clear()
    {
        lock (_gate)
        {
            var q = Read();
            // Running and Stopped jobs survive Clear, along with finished ones.
            var waiting = q.Jobs.Count(j => j.State == Waiting);
            Write(q with { Paused = false, Jobs = q.Jobs.Where(j => j.State != Waiting).ToList() });
            return waiting;
        }
    }

    private void Update(Func<QueueJob, bool> which, Func<QueueJob, QueueJob> change)
    {
        lock (_gate)
        {
            var q = Read();
            // When nothing matches, the file is not rewritten.
            if (!q.Jobs.Any(which)) return;
            Write(q with { Jobs = q.Jobs.Select(j => which(j) ? change(j) : j).ToList() });
        }
    }

    private void Write(QueueState st)
    {
        // Готовое держим не вечно: самые старые завершённые сверх предела отбрасываются.
        var done = st.Jobs.Where(j => j.State is Done or Failed).ToList();
        // Jobs stay in the order they were written, so Take removes the oldest finished jobs
        // first; with 65 finished, the first 5 are dropped. Waiting, Running and Stopped jobs are
        // never dropped.
        var drop = done.Take(Math.Max(0, done.Count - KeepFinished)).ToHashSet();
        var keep = st with { Jobs = st.Jobs.Where(j => !drop.Contains(j)).ToList() };
        // Атомарно, а не System.IO.File.WriteAllText: тот разом обрезает файл
        // и пишет в него, и выход машины в той щели оставил бы оборванный queue.json.
        AtomicFile.WriteText(_path, JsonSerializer.Serialize(keep, Json), false);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

/// <summary>Всё, что в очереди: пауза и задания в порядке записи.</summary>
public sealed record QueueState(bool Paused, List<QueueJob> Jobs);

/// <summary>
/// Одна проверка очереди: что исследовать, во что вышло и чем кончилась.
/// </summary>
public sealed record QueueJob(
    string Id,
    /// <summary>Общая метка заданий, добавленных одним разом.</summary>
    string Batch,
    DiscoveryRequest Request,
    /// <summary>waiting / running / done / failed / stopped.</summary>
    string State,
    string AddedUtc,
    string? RunId = null,
    /// <summary>Как сошлась проверка — имя <see cref="DiscoveryVerdict"/>.</summary>
    string? Verdict = null,
    /// <summary>Текст ошибки, если проверка отказала.</summary>
    string? Error = null,
    string? StartedUtc = null,
    string? FinishedUtc = null);
