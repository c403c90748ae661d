/*
 * Replays each contract day's closed bars into a LevelsService to build level history. It returns
 * that service with the date of the last day that could not be used. A day that fails the
 * usability check discards all earlier history and starts a fresh service. An invalid bar aborts
 * the whole warmup.
 */
using System.IO;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Levels;

public static class LevelHistoryWarmup
{
    public static (LevelsService Levels, DateOnly? NextTradable) Warm(
        IEnumerable<ContractDay> days,
        SessionCalendar calendar)
    {
        var levels = new LevelsService(calendar);
        DateOnly? nextTradable = null;
        foreach (var day in days)
        {
            if (!CanWarm(day))
            {
                // Levels never span a gap: for days [A ok, B unavailable, C ok], only C's bars
                // remain and the result's date is B's.
                levels = new LevelsService(calendar);
                nextTradable = day.Date;
                continue;
            }
            try
            {
                foreach (var bar in day.Bars)
                    levels.AddClosedBar(bar, day.Session, day.Segment, day.AccumulatedAdjustmentTicks);
            }
            catch (InvalidDataException error)
            {
                // Rethrows with the day's date added, keeping the original exception as the inner
                // one.
                throw new InvalidDataException(
                    $"Invalid level history on {day.Date:yyyy-MM-dd}: {error.Message}",
                    error);
            }
        }
        return (levels, nextTradable);
    }

    private static bool CanWarm(ContractDay day)
    {
        // An unavailable or empty day returns false and triggers a reset, not an error.
        if (!day.Available || day.Bars.Count == 0) return false;
        // Bars must start strictly later than one minute before the open, then strictly increase,
        // so duplicate or out-of-order bars throw.
        var staleBeforeMs = day.Session.OpenMs - SessionCalendar.MinuteMs;
        foreach (var bar in day.Bars)
        {
            if (!bar.IsConsistent || bar.Volume <= 0 || bar.Low <= 0 ||
                !SessionCalendar.Contains(day.Session, bar.OpenTimeMs) ||
                bar.OpenTimeMs <= staleBeforeMs)
            {
                throw new InvalidDataException($"Invalid warmup bar on {day.Date:yyyy-MM-dd}");
            }
            staleBeforeMs = bar.OpenTimeMs;
        }
        return true;
    }
}
