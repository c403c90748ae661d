/*
 * Runs the site under a launcher when FUTURES_TESTER_SUPERVISED is "1". When it is not, Start
 * returns null at once, and Restart and Update only stop the host. Start takes an exclusive lock
 * file beside the data folder so that two sites cannot share the same data, and it watches the
 * launcher's process so the site shuts down when the launcher exits. Restart, Update and Quit stop
 * the host with exit codes 42, 43 and 0 for the launcher to act on. The _closing flag keeps a
 * later Restart or a second Update from overriding an earlier Update or Quit.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using FuturesTester.Data;
using FuturesTester.Engine.Replay;
using FuturesTester.Levels;
using FuturesTester.Statistics;
using Microsoft.Net.Http.Headers;

namespace FuturesTester.Web;

public static class Supervised
{
    public const int RestartCode = 42, UpdateCode = 43;
    public static bool On { get; } = Environment.GetEnvironmentVariable("FUTURES_TESTER_SUPERVISED") == "1";

    /// <summary>
    /// Returns the open lock stream, which must stay open for the lock to hold. It returns null
    /// when supervision is off, when no data root is given, or when another process already holds
    /// the lock.
    /// </summary>
    public static FileStream? Start(WebApplication app, string? dataRoot)
    {
        if (!On) return null;
        try { Console.OutputEncoding = Encoding.UTF8; } catch (IOException) { }
        Console.WriteLine($"Сайт: сборка мусора {(System.Runtime.GCSettings.IsServerGC ? "серверная" : "обычная")}, {System.Runtime.GCSettings.LatencyMode}.");
        FileStream? locked = null;
        if (dataRoot is { Length: > 0 })
        {
            // The lock sits in the parent of the data root: a data root of /srv/ft/data/ gives
            // /srv/ft/site.lock.
            var path = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot)))!, "site.lock");
            try
            {
                // FileShare.None makes a second open of the same file fail with IOException, which
                // is how an already running site is detected.
                locked = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Другой сайт уже работает с этими данными (" + path + ") — этот не запускается.");
                return null;
            }
        }
        // The watch runs unawaited; a missing or unparsable PID skips it.
        if (int.TryParse(Environment.GetEnvironmentVariable("FUTURES_TESTER_PARENT_PID"), out var pid))
            _ = WatchParent(app.Lifetime, pid);
        return locked;
    }

    /// <summary>
    /// Stopping the site cancels the wait and returns without calling Quit. A PID with no matching
    /// process counts as a launcher that is already gone and falls through to Quit.
    /// </summary>
    private static async Task WatchParent(IHostApplicationLifetime lifetime, int pid)
    {
        try
        {
            using var launcher = Process.GetProcessById(pid);
            await launcher.WaitForExitAsync(lifetime.ApplicationStopping);
        }
        catch (ArgumentException) { /* пускатель уже закрылся */ }
        catch (OperationCanceledException) { return; }
        Console.WriteLine("Пускатель закрыт — сайт закрывается.");
        Quit(lifetime);
    }

    public static void Restart(IHostApplicationLifetime lifetime)
    {
        // Restart reads _closing but does not set it, so an Update issued afterwards can still
        // change the code to 43.
        if (On && Volatile.Read(ref _closing) == 0)
            Environment.ExitCode = RestartCode;
        lifetime.StopApplication();
    }

    public static void Update(IHostApplicationLifetime lifetime)
    {
        if (On && Interlocked.Exchange(ref _closing, 1) == 0)
            Environment.ExitCode = UpdateCode;
        lifetime.StopApplication();
    }
    /// <summary>
    /// Stays 0 until Update or Quit claims shutdown, then becomes 1.
    /// </summary>
    private static int _closing;

    public static void Quit(IHostApplicationLifetime lifetime)
    {
        Interlocked.Exchange(ref _closing, 1);
        Environment.ExitCode = 0;
        lifetime.StopApplication();
    }
}
