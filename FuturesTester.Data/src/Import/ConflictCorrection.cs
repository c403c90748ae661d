using System.Collections.Generic;
using FuturesTester.Data.Instruments;

namespace FuturesTester.Data.Import
{
    /// <summary>The conflicting correction plan for one (instrument, conflicted day): the
    /// minutes taken from the cache, how many were kept, and the distances to the ticks and
    /// volumes that justify it. Only bar and marker arrays change.</summary>
    public sealed record CorrectionPlan(
        string Where, ConflictDay Day, IReadOnlyDictionary<long, BarConflict> Take,
        int Kept, long StoredDistance, long MixDistance, long MixVolume, long TicksVolume)
    {
        /// <summary>
        /// Distances show the tick distance before and after the mix, and the fingerprint ties the
        /// line to the cache version it was planned from.
        /// </summary>
        public string Reason =>
            $"auto D-156: {Where} {Day.Date:yyyy-MM-dd}: {Take.Count} of {Day.Minutes} minutes " +
            $"from the cache, distance to ticks {StoredDistance} -> {MixDistance}, volume {MixVolume} / ticks {TicksVolume}, " +
            $"cache version #{Day.Fingerprint}";
    }

    public sealed record CorrectionOutcome(
        string Where, ConflictDay Day, CorrectionPlan Plan, BarCorrectionResult? Result,
        string? LeftBecause, string? Failed)
    {
        /// <summary>
        /// A result alone is not success; a recorded failure overrides it.
        /// </summary>
        public bool Corrected => Result != null && Failed == null;

        public string Describe()
        {
            // Failure is checked first so a failed outcome never reports as left or replaced.
            if (Failed != null) return $"{Where}: {Day.Date:yyyy-MM-dd}: {Failed}";
            // Not corrected and not failed means the plan was skipped, with LeftBecause holding
            // the reason.
            if (!Corrected) return $"{Where}: {Day.Date:yyyy-MM-dd}: {LeftBecause}";
            // Corrected guarantees Result is non-null here.
            return $"{Where}: {Day.Date:yyyy-MM-dd}: replaced {Result!.Replaced} of {Day.Minutes} conflicting minutes " +
                $"by the cache, distance to ticks {Plan.StoredDistance} -> {Plan.MixDistance}, volume {Plan.MixVolume} / ticks {Plan.TicksVolume}, backup {Result.BackupPath}";
        }
    }

}
