using System.Diagnostics;
using System.Globalization;
using FuturesTester.Data.Import;

namespace FuturesTester.Web;

/// <summary>
/// Пересчёт крипт-истории (<see cref="ICryptoService"/>) — это работа на часы, а сайт не должен
/// на них «зависать», поэтому пересчёт уходит отдельной программой: робот <c>crypto-run</c>
/// получает папку данных и папку отчётов, а свой журнал пишет в папку журналов сайта.
///
/// Отсечка времени — <see cref="MaxHours"/>: предел не для работы, а чтобы
/// случайно не держать машину занятой сутками.
/// </summary>
public sealed class ChildCryptoService : ICryptoService
{
    /// <summary>Время-отсечка пересчёта в часах.</summary>
    public const int MaxHours = 10;

    private readonly string _data, _logDir;
    private readonly object _gate = new();
    private Process? _run;

    /// <param name="cli">
    /// Запускаемая программа. По умолчанию — <c>FuturesTester.Cli</c> из той папки, где сам сайт.
    /// Если этого файла нет, <see cref="Start"/> не запустит никого и откажется вежливой причиной.
    /// </param>
    public ChildCryptoService(string dataRoot, string logDir, string? cli = null)
    {
        _data = dataRoot; _logDir = logDir;
        Cli = cli ?? Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "FuturesTester.Cli.exe" : "FuturesTester.Cli");
    }

    /// <summary>Запускаемая программа — по ней страница понимает, умеет ли сайт пересчитывать крипту.</summary>
    public string Cli { get; }

    public bool Running()
    {
        // The import lock also counts as a run, so a recalculation started by another copy of the
        // site, or one that outlived a site restart, blocks a second start.
        lock (_gate)
            return _run is { HasExited: false } || ImportLock.IsHeld(_data, "crypto");
    }

    public string? Start()
    {
        lock (_gate)
        {
            // Running() is called while _gate is already held; this works only because C# Monitor
            // locks are re-entrant for the same thread.
            if (Running()) return null;
            if (!File.Exists(Cli))
                return $"служба крипты не найдена ({Path.GetFileName(Cli)} рядом с сайтом) — переустановите программу";

            var log = Path.Combine(_logDir, $"crypto-{DateTime.Now:yyyy-MM-dd}.log");
            var psi = new ProcessStartInfo(Cli)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(Cli)!,
            };
            // ArgumentList passes each item as a separate argument, so data or log paths
            // containing spaces need no manual quoting.
            foreach (var a in new[] { "crypto-run", "--data", _data,
                "--reports", Path.Combine(_logDir, "reports"), "--max-hours", MaxHours.ToString(CultureInfo.InvariantCulture) })
                psi.ArgumentList.Add(a);
            // The child writes its log to a file named by the local date at start, so a run that
            // crosses midnight keeps writing to the previous day's file.
            psi.Environment["FUTURES_TESTER_LOG_FILE"] = log;

            try
            {
                Directory.CreateDirectory(_logDir);
                // The previous Process object is released before it is replaced; Start only gets
                // here once that process has exited.
                _run?.Dispose();
                _run = Process.Start(psi);
                return _run is null ? "служба крипты не запустилась" : null;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
            {
                return $"служба крипты не запустилась ({ex.Message})";
            }
        }
    }
}
