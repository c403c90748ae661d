using System.Text.Json;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/// <summary>
/// The queue of pending loadings, kept in <c>queue.json</c> in the crypto store's root.
/// <br/>
/// Adding and removing each take the queue's lock file once and are done.
/// </summary>
public sealed class CryptoQueue
{
    /// <summary>
    /// Every path below is built from this store's root, so two queues over the same root share one
    /// file and one lock.
    /// </summary>
    private CryptoStore _store;

    public CryptoQueue(CryptoStore store) => _store = store;

    /// <summary>The queue is here and only here.</summary>
    public string Path => System.IO.Path.Combine(_store.Root, "queue.json");

    private string LockPath => System.IO.Path.Combine(_store.Root, "queue.lock");

    /// <summary>The loadings waiting.</summary>
    public List<CryptoJob> Read()
    {
        // A missing file is an empty queue, so the first add can create it.
        if (!File.Exists(Path))
            return [];
        // A file holding the JSON literal null is rejected rather than read as empty.
        return JsonSerializer.Deserialize<List<CryptoJob>>(AtomicFile.ReadAllText(Path), Json)
               ?? throw new InvalidDataException($"{Path}: empty");
    }

    /// <summary>
    /// Puts one loading in the queue. True — if we added something, false — if it was already waiting.
    /// </summary>
    public bool Add(CryptoJob job) => AddMany([job]) == 1;

    /// <summary>
    /// Puts several loadings in the queue under one lock and returns how many were added.
    /// A bulk loading already waiting is replaced by the same loading without the bulk sign.
    /// </summary>
    public int AddMany(IReadOnlyList<CryptoJob> add)
    {
        foreach (var job in add)
        {
            // All jobs are checked before the lock is taken, so one bad job leaves the queue
            // untouched.
            if (string.IsNullOrWhiteSpace(job.Symbol))
                throw new ArgumentException("a symbol");
            // From and To come together or not at all.
            if ((job.From is null) != (job.To is null))
                throw new ArgumentException("a period of trades from–to");
            if (job.Trades && job.To < job.From)
                throw new ArgumentException("a period of trades from–to");
        }

        return Locked(() =>
        {
            // The read, the change and the write all happen under one lock, so a concurrent add
            // cannot be lost between them.
            var jobs = Read();
            var added = 0;
            var changed = false;
            foreach (var job in add)
            {
                // The match ignores the bulk sign, so one load waits only once whatever its bulk
                // sign.
                var i = jobs.FindIndex(j => j.SameLoad(job));
                if (i < 0)
                {
                    jobs.Add(job);
                    added++;
                    changed = true;
                }
                else if (jobs[i].Bulk && !job.Bulk)
                {
                    jobs[i] = job;
                    changed = true;
                }
            }
            // The file is not rewritten when nothing changed, for example when every job was
            // already waiting.
            if (changed)
                CryptoStore.WriteText(Path, JsonSerializer.Serialize(jobs, Json));
            return added;
        });
    }

    /// <summary>Takes out the bulk loadings and leaves the others.</summary>
    public int RemoveBulk() => Locked(() =>
    {
        var jobs = Read();
        var gone = jobs.RemoveAll(j => j.Bulk);
        if (gone > 0)
            CryptoStore.WriteText(Path, JsonSerializer.Serialize(jobs, Json));
        return gone;
    });

    /// <summary>Whether the loading is still waiting.</summary>
    public bool Waiting(CryptoJob job) => Read().Contains(job);

    /// <summary>
    /// Takes the loading out, if it is still waiting.
    /// </summary>
    public void Remove(CryptoJob job) => Locked(() =>
    {
        var jobs = Read();
        if (jobs.RemoveAll(j => j.SameLoad(job)) > 0)
            CryptoStore.WriteText(Path, JsonSerializer.Serialize(jobs, Json));
        // The value only satisfies Locked's signature.
        return true;
    });

    /// <summary>
    /// Runs the work while holding the queue's lock file exclusively, retrying to open it up to 100 times every 50 ms.
    /// </summary>
    private T Locked<T>(Func<T> work)
    {
        // The lock file's directory must exist before the first try to open it.
        Directory.CreateDirectory(_store.Root);
        for (var tries = 0; ; tries++)
        {
            FileStream lockFile;
            try
            {
                // FileShare.None makes a second opener fail with an IOException until this handle
                // is disposed.
                lockFile = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && tries < 100)
            {
                // Tries 0 to 99 wait 50 ms each, so a busy lock is retried for about 5 s; the
                // failure on the 101st try is thrown to the caller.
                Thread.Sleep(50);
                continue;
            }
            // The lock is released when the stream is disposed, even if the work throws.
            using (lockFile)
                return work();
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
