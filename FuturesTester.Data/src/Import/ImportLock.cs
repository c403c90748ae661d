namespace FuturesTester.Data.Import;

/// <summary>
/// Per-root single-writer lock for imports, under
/// <c>&lt;DataRoot&gt;/locks/import-&lt;root&gt;.lock</c>. It serializes two import runs on one
/// root. The lock is held as an OPEN FILE, shared with no one, for as long as this object lives:
/// a crashed run's leftover file does not block the next one, and the file is never deleted.
/// </summary>
public sealed class ImportLock : IDisposable
{
    private readonly FileStream _file;

    public string Path { get; }

    private ImportLock(FileStream file, string path)
    {
        _file = file;
        Path = path;
    }

    public static string PathFor(string dataRoot, string root) =>
        System.IO.Path.Combine(dataRoot, "locks", $"import-{root}.lock");

    /// <summary>Takes the lock, or returns null when another process holds it.</summary>
    public static ImportLock? TryTake(string dataRoot, string root)
    {
        string path = PathFor(dataRoot, root);
        // The locks directory is created first because FileMode.OpenOrCreate does not create
        // missing directories.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        try
        {
            // FileShare.None makes a second open by any process fail with IOException, and that
            // failure is how the lock is detected.
            var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Truncating before writing clears any text left by an earlier holder.
            file.SetLength(0);
            // leaveOpen keeps the stream, and so the lock, alive after the writer is disposed;
            // disposing the writer flushes the text.
            using (var writer = new StreamWriter(file, leaveOpen: true))
                writer.Write($"pid {Environment.ProcessId}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            return new ImportLock(file, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IOException here covers a share violation by another holder, so the caller gets null
            // rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// True when this root is locked right now. The file is created on first touch
    /// (<see cref="TryTake"/> with <see cref="FileMode.OpenOrCreate"/>), so its mere PRESENCE says
    /// nothing. Only an actual share conflict counts as held.
    /// </summary>
    public static bool IsHeld(string dataRoot, string root)
    {
        string path = PathFor(dataRoot, root);
        if (!File.Exists(path)) return false;

        try
        {
            // The probe briefly takes the lock itself, so a TryTake racing with it can fail and
            // return null.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false; // our open succeeded unshared, so nobody holds the file
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Closing the stream releases the lock; the file stays on disk.
    /// </summary>
    public void Dispose() => _file.Dispose();
}
