using System.IO;

namespace FuturesTester.Data.Storage;

/// <summary>Writes files completely or not at all, and reads them while others hold them open.
///
/// A write goes to a sibling file, which is then renamed over the target. The rename and
/// the opens are retried a few times when they fail with a sharing or access error, so a
/// reader that briefly holds the file does not make a write fail. Missing files and
/// missing directories are not retried.</summary>
public static class AtomicFile
{
    /// <summary>Attempts made before the last failure is passed on to the caller.</summary>
    public const int Tries = 10;

    /// <summary>20 ms, then 40, 60 ... between attempts.</summary>
    public const int PauseStepMs = 20;

    /// <summary>Writes the whole file at once.</summary>
    public static void Write(string path, ReadOnlySpan<byte> content, bool durable = true)
    {
        // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return an
        // empty string for it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // Each write has its own exclusive temp name, so two writers of the same file cannot
        // interleave into it; the rename below is what readers see.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        FileStream stream;
        // A failed open is retried with the same budget and pauses as the rename.
        Retry(() => new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None), out stream);

        using (stream)
        {
            stream.Write(content);

            // With durable set, the bytes are flushed to disk before the rename.
            stream.Flush(durable);
        }

        // The stream is disposed before the rename, since a file still held open could not be
        // moved over the target.
        MoveIntoPlace(tmp, path);
    }

    public static void WriteText(string path, string text, bool durable = true)
        => Write(path, new System.Text.UTF8Encoding(false).GetBytes(text), durable);

    /// <param name="move">Replaces the rename, e.g. in tests; defaults to <see cref="Move"/>.</param>
    /// <param name="pause">Replaces the wait between attempts; defaults to Thread.Sleep.</param>
    public static void MoveIntoPlace(string tmp, string path,
        Action<string, string>? move = null,
        Action<int>? pause = null)
    {
        move ??= Move;
        pause ??= Thread.Sleep;

        // The loop has no bound of its own; it ends by returning or by the filter letting the
        // exception through on attempt Tries.
        for (int attempt = 1; ; attempt++)
        {
            try { move(tmp, path); return; }

            // Sharing and access errors are retried; a missing file or directory is not,
            // and once the attempts are used up the error goes to the caller.
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException)
                && e is not FileNotFoundException        // IOException subclass
                && e is not DirectoryNotFoundException   // IOException subclass
                && attempt < Tries)
            { pause(attempt * PauseStepMs); }
        }
    }

    // Prefers the Windows replace where it is available, otherwise File.Move with overwrite.
    private static void Move(string from, string to)
    {
        // TryReplace returning false falls through to File.Move, so both paths end with the temp
        // content at the target.
        if (OperatingSystem.IsWindows() && WindowsRename.TryReplace(from, to))
            return;
        File.Move(from, to, overwrite: true);
    }

    /// <summary>Opens a file for reading while letting others read, write or delete it.
    /// Retries transient sharing failures like the writes do.</summary>
    public static FileStream OpenShared(string path)
    {
        FileStream stream;
        Retry(() => new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), out stream);
        return stream;
    }

    public static string[] ReadAllLines(string path)
    {
        using var stream = OpenShared(path);
        using var reader = new StreamReader(stream);

        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        // Lines are collected as read, since the file may change length while it is held open.
        return [.. lines];
    }

    /// <summary>Reads through <see cref="OpenShared"/> rather than File.ReadAllBytes, so the
    /// read does not fail while another opener holds the file.</summary>
    public static byte[] ReadAllBytes(string path)
    {
        using var stream = OpenShared(path);

        // Length is only a snapshot: others may write to the file while it is read.
        long length = stream.Length;
        if (length > int.MaxValue)
            throw new IOException($"{path}: {length} bytes — too large to read at once");

        var bytes = new byte[length];
        int filled = 0;
        while (filled < bytes.Length)
        {
            int n = stream.Read(bytes, filled, bytes.Length - filled);
            // A file shortened while being read ends the loop early; the array is then trimmed to
            // what was read.
            if (n == 0) break;
            filled += n;
        }

        // A file that grew after its length was taken is returned with what was appended.
        if (filled == bytes.Length) { extend(stream, length, ref bytes); return bytes; }
        return bytes[..filled];

        static void extend(FileStream stream, long length, ref byte[] bytes)
        {
            using var tail = new MemoryStream();
            stream.CopyTo(tail);
            // An empty tail means the snapshot was the whole file, and the array is returned as
            // is.
            if (tail.Length == 0) return;

            // checked makes a grown file past int.MaxValue bytes throw OverflowException instead
            // of wrapping.
            var whole = new byte[checked((int)(length + tail.Length))];
            bytes.CopyTo(whole, 0);
            tail.ToArray().CopyTo(whole.AsSpan((int)length));
            bytes = whole;
        }
    }

    public static string ReadAllText(string path)
    {
        using var stream = OpenShared(path);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <remarks>Same retry budget as <see cref="MoveIntoPlace"/>.</remarks>
    static void Retry(Func<FileStream> open, out FileStream stream)
    {
        // The stream is only assigned on success; every other path ends in a thrown exception,
        // which satisfies the out parameter.
        for (int attempt = 1;; attempt++)
        {
            try { stream = open(); return; }

            // Once the budget is spent the real exception is what the caller handles.
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException)
                && e is not FileNotFoundException        // IOException subclass
                && e is not DirectoryNotFoundException   // IOException subclass
                && attempt < Tries)
            { Thread.Sleep(attempt * PauseStepMs); }
        }
    }
}
