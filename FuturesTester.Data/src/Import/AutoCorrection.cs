using FuturesTester.Data.Calendar;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Import;

/// <summary>
/// When the cache holds the minute the scrape missed and the run's own ticks say
/// the replacement is strictly closer to them on every one of the day's conflicting
/// minutes, the cache value goes in. Every condition is mandatory; any failure leaves the
/// day for the failure report, with the reason. Deciding reads no storage and writes
/// nothing; applying re-checks each changed minute against the exact value the decision
/// was made from, so a bar written since the scan is refused, never overwritten.
/// </summary>
public static class AutoCorrection
{
    /// <summary>Why a day is auto-corrected, or why it is not. Exactly one of the two is
    /// non-null. Pure: the plan is computed from the audited conflicts and the run that
    /// produced them, nothing is written.</summary>
    public static (CorrectionPlan? Plan, string? Reason) Decide(
        string where, ConflictDay day, IReadOnlyList<AuditedConflict> dayConflicts, BarImportResult import)
    {
        // A reshuffle day is already consistent with its ticks, so there is nothing to correct.
        if (day.IsReshuffle)
            return (null, "перестановка — не меняется");

        // Without ticks on every conflicting minute there is no reference to judge closeness by,
        // so a partly ticked day is refused like one with none.
        var ticks = day.Ticks;
        if (ticks is null || day.PartlyTicked)
            return (null, day.PartlyTicked ? "тики только у части минут" : "нет тиков");

        // Cache minutes the stored day never had would add bars, not change them, and this path
        // only replaces.
        if (day.AddedMinutes > 0)
            return (null, "кэш добавил минуты в сохранённый день");

        // The audited minutes must be exactly the day's conflicts, each with its tick bar;
        // otherwise the sums below would describe a different set of minutes.
        if (dayConflicts.Count != day.Minutes || dayConflicts.Any(c => c.Date != day.Date || c.FromTicks is null))
            return (null, "минуты разбора не совпадают с днём");
        // A minute listed twice would be counted twice in every sum, and the plan's dictionary
        // keyed by open time would throw on it.
        if (dayConflicts.Select(c => c.Stored.OpenTimeMs).Distinct().Count() != dayConflicts.Count)
            return (null, "минута дважды в кэше");

        // Only minutes where the cache beats the stored bar against the ticks are taken; the rest
        // keep their stored value.
        var take = dayConflicts.Where(c => BarCorrection.CacheCloser(c.Stored, c.Cache, c.FromTicks!.Value)).ToList();
        if (take.Count == 0)
            return (null, "кэш нигде не ближе к тикам по открытию и закрытию");

        // The day after the change: cached bars for taken minutes, stored bars for the rest, each
        // with its distance to the ticks.
        var left = dayConflicts.Where(c => !take.Contains(c)).ToList();
        var post = take.Select(c => (bar: c.Cache, distance: c.CacheDistance))
            .Concat(left.Select(c => (bar: c.Stored, distance: c.StoredDistance)))
            .ToList();
        // Whole-day volume after replacement must still agree with the tick volume, so a swap
        // never invents or loses volume.
        var total = post.Sum(m => m.bar.Volume);
        if (!ConflictDays.Within(total, ticks.Volume))
            return (null, $"после замены объём не сходится с тиками ({total} / {ticks.Volume})");

        // The taken cache minutes must also agree in volume with their own tick minutes, so a
        // day-level match cannot hide offsetting errors between minutes.
        var takenCacheVolume = take.Sum(c => c.Cache.Volume);
        var takenTickVolume = take.Sum(c => c.FromTicks!.Value.Volume);
        if (!ConflictDays.Within(takenCacheVolume, takenTickVolume))
            return (null, $"объём взятых минут кэша не сходится с тиками ({takenCacheVolume} / {takenTickVolume})");

        // Summed as long so many minutes' distances cannot overflow int. The day must get strictly
        // closer; an equal total is refused.
        var distance = post.Sum(m => (long)m.distance);
        if (distance >= ticks.StoredDistance)
            return (null, $"после замены не ближе к тикам ({ticks.StoredDistance} -> {distance})");

        // Day extremes from the ticks. The corrected high and low may equal the stored ones but
        // may never drift further from them.
        var tickHigh = dayConflicts.Max(c => c.FromTicks!.Value.High);
        var tickLow = dayConflicts.Min(c => c.FromTicks!.Value.Low);
        var postHigh = post.Max(m => m.bar.High);
        var postLow = post.Min(m => m.bar.Low);
        if (Math.Abs(postHigh - tickHigh) > Math.Abs(day.StoredHigh - tickHigh))
            return (null, "максимум дня дальше от тиков");
        if (Math.Abs(postLow - tickLow) > Math.Abs(day.StoredLow - tickLow))
            return (null, "минимум дня дальше от тиков");

        // The minutes left unchanged must form a reshuffle by themselves; otherwise the day stays
        // half-explained and is refused.
        var rest = ConflictDays.Of(left, import).ToList();
        if (rest.Count > 0 && !rest[0].IsReshuffle)
            return (null, $"остаток {left.Count} мин. — не перестановка: " +
                          string.Join(", ", rest[0].NotReshuffleBecause));

        // The take map is keyed by open time, which the distinct check above keeps unique.
        return (new CorrectionPlan(
            where, day,
            take.ToDictionary(c => c.Stored.OpenTimeMs, c => new BarConflict(c.Stored, c.Cache)),
            left.Count,
            ticks.StoredDistance, distance, total, ticks.Volume), null);
    }

    /// <summary>Applies the plan through the one mutation path, every minute's
    /// stored value compared against the value the audit classified, the
    /// backup and the change log like any other write. The caller reports and persists.</summary>
    public static BarCorrectionResult Apply(
        MwContractFolder folder, Instrument instrument, DataStore store, CorrectionPlan plan, string backupDir)
        => BarCorrection.ReplaceWithCache(
            folder, instrument, store,
            plan.Day.Date, plan.Day.Date, backupDir, plan.Reason,
            (stored, cache) =>
                plan.Take.TryGetValue(stored.OpenTimeMs, out var conflict)
                && conflict.Stored == stored
                && conflict.Cache == cache,
            plan.Take.Count);

    /// <summary>The day's ticks are complete when their volume makes one of the two
    /// bars a legitimate reshuffle (gaps and Period2 and Last remove no volume); a day
    /// still arriving is neither.</summary>
    public static bool TicksComplete(long ticksDay, long storedDay, long cacheDay)
        => ConflictDays.Within(ticksDay, storedDay) || ConflictDays.Within(ticksDay, cacheDay);

    /// <summary>Decides and, where the decision is sound, applies for every
    /// contract of the run, in the run's order. The minute keys left behind are
    /// re-classified into <paramref name="bars"/>; the caller persists them with the
    /// changed records.</summary>
    public static IReadOnlyList<CorrectionOutcome> Run(
        IReadOnlyList<BarImportResult> bars, Instrument instrument, DataStore store,
        string backupDir, IReadOnlyList<KnownImportProblem> known, long nowMs)
    {
        // Trading date of the current moment; any day from this one on may still receive bars and
        // ticks.
        var open = TradingCalendar.TradingDate(nowMs);
        var outcomes = new List<CorrectionOutcome>();
        foreach (var b in bars.Where(b => b.Conflicts.Count > 0))
        {
            var where = ImportProblems.WhereOf(b.Folder);
            var audited = ConflictAudit.Audit(b.Folder, b.Conflicts, store);
            var changed = false;
            // Per-day stored volumes, filled lazily only when some day of this contract gets a
            // plan.
            Dictionary<DateOnly, long>? volumes = null;
            foreach (var day in ConflictDays.Of(audited, b).Where(d => !d.IsReshuffle))
            {
                if (day.Date >= open)
                {
                    outcomes.Add(new CorrectionOutcome(where, day, null, null, "торговый день не закончен", null));
                    continue;
                }
                // Days on the manual list match by location and exact description text, so a
                // changed description no longer matches.
                if (known.Any(k => k.Where == where && k.Text == day.Describe()))
                {
                    outcomes.Add(new CorrectionOutcome(where, day, null, null, "разобран вручную (в списке известных)", null));
                    continue;
                }

                var (plan, reason) = Decide(where, day, [.. audited.Where(c => c.Date == day.Date)], b);
                if (plan is null)
                {
                    outcomes.Add(new CorrectionOutcome(where, day, null, null, reason, null));
                    continue;
                }

                try
                {
                    // The file's per-day volume, read once per contract.
                    volumes ??= BarFile.Read(store.BarPath(b.Folder.Source, b.Folder.Contract))
                        .GroupBy(x => TradingCalendar.TradingDate(x.OpenTimeMs))
                        .ToDictionary(g => g.Key, g => g.Sum(x => x.Volume));
                    // A day absent from the file counts as zero volume. The value is what the file
                    // would hold after the swap, for example 5000 - 120 + 150 = 5030.
                    var stored = volumes.GetValueOrDefault(day.Date);
                    var value = stored - day.StoredVolume + day.CacheVolume;
                    var ticksFile = store.TickPath(b.Folder.Source, b.Folder.Contract, day.Date);
                    // No tick file counts as zero ticks, which matches neither bar unless the day
                    // itself is empty.
                    var ticksDay = File.Exists(ticksFile) ? TickFile.Read(ticksFile).Sum(t => t.Size) : 0L;
                    // A day whose ticks still arrive matches neither bar.
                    if (!TicksComplete(ticksDay, stored, value))
                    {
                        outcomes.Add(new CorrectionOutcome(where, day, null, null,
                            $"тики дня неполные ({ticksDay} / сохр. {stored} / кэш {value})", null));
                        continue;
                    }
                    var result = Apply(b.Folder, instrument, store, plan, backupDir);
                    // A refused apply wrote nothing, so it does not trigger the re-comparison
                    // below.
                    changed |= !result.Refused && result.Replaced > 0;
                    outcomes.Add(new CorrectionOutcome(where, day, plan, result, null,
                        result.Refused
                            ? $"auto-correction D-156 refused: {result.Replaced} of {plan.Take.Count} planned minutes " +
                              "still as the import saw them, nothing written"
                            : null));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                               or InvalidDataException or NotSupportedException)
                {
                    // The write may have stopped partway, so the conflicts are re-read from disk
                    // anyway.
                    changed = true;
                    outcomes.Add(new CorrectionOutcome(where, day, plan, null, null,
                        "auto-correction D-156 failed: " + ex.Message));
                }
            }

            // After any write the cached conflict lists are stale; they are rebuilt from the file
            // so the caller persists what is actually stored.
            if (changed)
            {
                var after = Importer.CompareBars(b.Folder, instrument, store);
                b.Conflicts.Clear();
                b.Conflicts.AddRange(after.Conflicts);
                b.EdgeChanged.Clear();
                b.EdgeChanged.UnionWith(after.EdgeChanged);
            }
        }
        return outcomes;
    }
}
