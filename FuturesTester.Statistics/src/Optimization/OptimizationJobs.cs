namespace FuturesTester.Statistics.Optimization;

/// <summary>
/// Оптимизация крутит десятки и сотни испытаний под загрузкой процессора, и минуты
/// тратить в одном синхронном запросе нельзя: прогресс, отмена и выбор лучшего —
/// посреди долгого пересчёта. Память, а не диск: оптимизация — разовый инструмент,
/// и перезапуск сервера обрывает её так же, как и запрос короче минуты.
///
/// В очереди — одна оптимизация за раз: каждая сама занимает все ядра, две подряд
/// только замедляли бы друг друга и жадно ели память.
/// </summary>
public sealed class OptimizationJobs
{
    public sealed record Status(string Id, string State, int Done, int Total, object? Result, string? Error);

    private sealed class Job
    {
        public readonly string Id;
        public readonly int Total;
        public readonly CancellationTokenSource Cancel = new();
        public int Done;
        public string State = "running"; // running | done | failed | stopped
        public object? Result;
        public string? Error;

        public Job(string id, int total)
        {
            Id = id;
            Total = total;
        }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Job> _jobs = new();
    private Job? _running;

    /// <param name="work">Получает отмену и счётчик: вернёт сведённый в один тип результат,
    /// пройдя все сочетания или остановившись по отмене с уже готовыми испытаниями.</param>
    public string Start(int total, Func<CancellationToken, IProgress<int>, object> work)
    {
        Job job;
        lock (_gate)
        {
            if (_running is not null) throw new InvalidOperationException("Уже идёт оптимизация: дождитесь её или остановите");
            // Only one job may run; a second Start throws until the first finishes.
            job = new Job(Guid.NewGuid().ToString("N"), total);
            _jobs[job.Id] = job;
            _running = job;
        }

        // Счётчик только растёт: отчёты могут прийти не по порядку.
        var progress = new SyncProgress(done =>
        {
            // Runs on the worker thread; Max keeps Done from moving backwards.
            lock (_gate) job.Done = Math.Max(job.Done, done);
        });

        // Тяжёлая работа — в фоне: сам запрос на старт только заводит задачу.
        _ = Task.Run(() =>
        {
            try
            {
                var result = work(job.Cancel.Token, progress);
                lock (_gate)
                {
                    job.Result = result;
                    // Cancellation still stores the partial result, marked stopped rather than
                    // done.
                    job.State = job.Cancel.IsCancellationRequested ? "stopped" : "done";
                }
            }
            catch (Exception exc)
            {
                lock (_gate)
                {
                    // Only the message is kept; the job stays listed with state failed.
                    job.Error = exc.Message;
                    job.State = "failed";
                }
            }
            finally
            {
                // Frees the slot whatever the outcome, so a new Start can proceed.
                lock (_gate) if (ReferenceEquals(_running, job)) _running = null;
            }
        });

        return job.Id;
    }

    public bool AnyRunning { get { lock (_gate) return _running is not null; } }

    /// <summary>
    /// Returns a snapshot taken under the lock; finished jobs stay in the dictionary and remain
    /// queryable.
    /// </summary>
    public Status? Get(string id)
    {
        lock (_gate)
            return _jobs.TryGetValue(id, out var j) ? new(j.Id, j.State, j.Done, j.Total, j.Result, j.Error) : null;
    }

    public bool Stop(string id)
    {
        lock (_gate)
        {
            // Stop only signals cancellation; the state changes when the work returns.
            if (!_jobs.TryGetValue(id, out var job) || job.State != "running") return false;
            job.Cancel.Cancel();
            return true;
        }
    }

    // В отличие от Progress<T>, отчёт применяется сразу в вызывающем потоке,
    // без SynchronizationContext.
    private sealed class SyncProgress : IProgress<int>
    {
        private readonly Action<int> _report;
        public SyncProgress(Action<int> report) => _report = report;
        public void Report(int value) => _report(value);
    }
}
