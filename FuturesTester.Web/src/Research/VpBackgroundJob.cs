/*
 * Runs one computation on the thread pool and saves its result, stamped with the finish time, as
 * JSON at a fixed path; Status then reports the running flag, start time and last error, and reads
 * the saved result back from that file. The gate guards the task, start time and error, which the
 * background task and callers touch from different threads. The two subclasses differ only in
 * their compute function, one of which pools per-root comparisons into arms.
 */
using System.Text.Json;
using FuturesTester.Data.Storage;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>Runs a value-profile computation once in the background and saves the JSON.</summary>
public class VpBackgroundJob<T>(LabCatalog lab, string path, Func<LabCatalog, T> compute, string name)
{
    private readonly object _gate = new();
    private Task? _task;
    private DateTime? _startedUtc;
    private string? _error;

    /// <summary>Starts the computation; refuses while one is already running.</summary>
    public bool Start()
    {
        lock (_gate)
        {
            // Only an unfinished task blocks a new run; a completed or failed one lets Start begin
            // again.
            if (_task is { IsCompleted: false }) return false;
            _startedUtc = DateTime.UtcNow;
            // Clearing the error here means Status shows only the latest run's failure.
            _error = null;
            _task = Task.Run(() =>
            {
                try
                {
                    var result = compute(lab);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    AtomicFile.WriteText(path, JsonSerializer.Serialize(new VpSaved<T>(DateTime.UtcNow, result), TestDto.Options));
                }
                catch (Exception ex)
                {
                    // The error is set under the same gate that Status reads it under.
                    lock (_gate) _error = ex.Message;
                    Console.Error.WriteLine($"{name}: {ex}");
                }
            });
            return true;
        }
    }

    /// <summary>The current result, if one has been saved.</summary>
    private VpSaved<T>? Saved()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<VpSaved<T>>(AtomicFile.ReadAllText(path), TestDto.Options)
                : null;
        }
        catch (JsonException)
        {
            // An unparsable file is reported as no saved result rather than failing the status
            // call.
            return null;
        }
    }

    /// <summary>Status for the API, including the saved result.</summary>
    public object Status()
    {
        // The saved result is read from disk on each call, inside the gate, so it reflects
        // whatever the last successful run wrote.
        lock (_gate) return new { running = _task is { IsCompleted: false }, startedUtc = _startedUtc, error = _error, saved = Saved() };
    }
}

/// <summary>The POC-switch verdict: computes once in the background and saves the JSON.</summary>
public sealed class VpSwitchJob(LabCatalog lab, string path)
    : VpBackgroundJob<VpSwitchReport>(lab, path, Compute, "VP switches")
{
    /// <summary>The day-by-day run over every root.</summary>
    public static VpSwitchReport Compute(LabCatalog lab)
    {
        var days = new List<VpSwitchDays>();
        var byArm = new Dictionary<string, List<VpSwitchResult>>();
        foreach (var root in VpSwitches.Roots)
        {
            var (series, tape, big) = lab.History(root);
            var (dims, results) = VpSwitches.Compare(root, series, tape,
                FuturesTester.Engine.Sessions.SessionCalendar.ForRoot(root),
                FuturesTester.Data.Instruments.Instrument.ByRoot(root));
            days.Add(dims);
            foreach (var result in results)
            {
                // Results are grouped by arm key across every root, so one arm collects a result
                // from each root that produced it.
                if (!byArm.TryGetValue(result.Key, out var list)) byArm[result.Key] = list = [];
                list.Add(result);
            }
        }
        var arms = VpSwitches.Arms.Select(arm =>
        {
            // The indexer throws if no root returned a result for this arm's key.
            var results = byArm[arm.Key];
            var cells = results.SelectMany(r => r.Cells).ToList();
            // Reference arms carry no combined figure; the others combine the cells pooled from
            // all roots.
            return new VpSwitchResult(arm.Key, arm.Title, arm.Reference,
                arm.Reference ? null : VpSwitches.Combine(cells), cells,
                results.SelectMany(r => r.Variants).ToDictionary(v => v.Key, v => v.Value));
        }).ToList();
        return new VpSwitchReport(VpSwitches.From, VpSwitches.To, VpSwitches.ConfirmOn, days, arms);
    }
}

/// <summary>The stage-2 verdict: computes once in the background and saves the JSON.</summary>
public sealed class VpStage2Job(LabCatalog lab, string path)
    : VpBackgroundJob<VpStage2Report>(lab, path, l => VpStage2.Compute(l), "VP stage 2");
