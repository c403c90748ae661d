using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;

namespace FuturesTester.Cli;

/// <summary>
/// Deepens one source's minutes of one contract with hours the broker never sent: the missing
/// part is built from that source's own ticks on disk, with every inserted line written down. Only the
/// part after the stored part is filled.
/// </summary>
internal static class BarsFromTicksCommand
{
    public static int Run(Options opts, Instrument instrument, DataStore store)
    {
        // All three are required; the reason is written into the fill's log with every inserted
        // line.
        if (opts.Contract == null || opts.Source == null || string.IsNullOrWhiteSpace(opts.Reason))
        {
            Console.Error.WriteLine("bars-from-ticks needs --contract MGCG27 --source rithmic --reason \"...\"");
            return 2;
        }
        var stored = store.StoredBarFiles(instrument.Root)
            .FirstOrDefault(f => f.Contract.ToString() == opts.Contract
                && string.Equals(f.Source, opts.Source, StringComparison.OrdinalIgnoreCase));
        // The stored entry is a tuple; a default one, meaning no file matched contract and source,
        // has a null Path.
        if (stored.Path == null)
        {
            Console.Error.WriteLine("No stored minutes of " + opts.Source + "/" + opts.Contract);
            return 2;
        }
        using ImportLock? singleWriter = ImportLock.TryTake(opts.DataRoot, instrument.Root);
        if (singleWriter == null)
        {
            Console.Error.WriteLine($"An import of {instrument.Root} is running (lock {ImportLock.PathFor(opts.DataRoot, instrument.Root)}) — try again after it.");
            return 3;
        }
        BarsFromTicksResult r = BarsFromTicks.Fill(stored.Source, stored.Contract, store, CorrectBarsCommand.BackupDir(opts), opts.Reason);
        string head = $"{stored.Source}/{stored.Contract}: last stored minute {BarsFromTicks.Ny(r.LastStoredBefore)} NY; added {r.Added} minutes";
        // FirstAdded and LastAdded are read only when something was written, where they are set.
        string tail = r.Written ? $" {BarsFromTicks.Ny(r.FirstAdded!.Value)}..{BarsFromTicks.Ny(r.LastAdded!.Value)} NY from {r.TicksUsed:N0} ticks ({r.DaysRead} days of ticks)" : " (no ticks after it)";
        Console.WriteLine(head + tail);
        if (r.DroppedLast is { } dropped)
            // The ticks stopped inside this minute; the half-known minute stays out.
            Console.WriteLine($"Last minute {BarsFromTicks.Ny(dropped)} NY left out: the ticks stopped inside it.");
        foreach (var gap in r.Gaps)
            Console.WriteLine($"No trades {BarsFromTicks.Ny(gap.From)}..{BarsFromTicks.Ny(gap.To)} NY ({gap.MarketMinutes} min of session): a holiday's close or ticks lost.");
        Console.WriteLine($"Backup: {(r.Written ? r.BackupPath : "none")}\nLog: {r.LogPath}");
        return 0;
    }
}
