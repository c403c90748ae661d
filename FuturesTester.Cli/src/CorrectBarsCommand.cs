/*
 * Runs the correct-bars command. It checks the required options and finds the cache folder for the
 * contract and source. It hands that folder, together with the storage and the backup location
 * from BackupDir, to BarCorrection.ReplaceWithCache, then prints the returned counts and the
 * backup and log paths.
 */
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;

namespace FuturesTester.Cli;

/// <summary>
/// Замена баров папки кэша данными из хранилища — команда <c>correct-bars</c>.
/// </summary>
internal static class CorrectBarsCommand
{
    public static int Run(Options opts, Instrument instrument, MwCache cache, DataStore store)
    {
        // From and To are not checked here. Only the contract, the source and a non-blank reason
        // stop the command with exit code 2.
        if (opts.Contract == null || opts.Source == null || string.IsNullOrWhiteSpace(opts.Reason))
        {
            Console.Error.WriteLine(
                "correct-bars needs --contract MNQZ26 --source rithmic|cqg --from YYYY-MM-DD --to YYYY-MM-DD --reason \"...\"");
            return 2;
        }
        // The contract must match its text form exactly, while the source is compared ignoring
        // case, so rithmic and Rithmic find the same folder.
        var folder = cache.FindContracts(instrument.Root).FirstOrDefault(f =>
            f.Contract.ToString() == opts.Contract &&
            string.Equals(f.Source, opts.Source, StringComparison.OrdinalIgnoreCase));
        if (folder == null)
        {
            Console.Error.WriteLine($"No cache folder for {opts.Source}/{opts.Contract}");
            return 2;
        }
        var backupDir = BackupDir(opts);
        // Without the CloserToTicks option the resolver is null, and the kept count is left out of
        // the printed summary.
        var resolver = opts.CloserToTicks ? BarCorrection.CloserToTicks(folder, store) : null;
        var result = BarCorrection.ReplaceWithCache(folder, instrument, store, opts.From, opts.To,
            backupDir, opts.Reason, resolver);
        Console.WriteLine(
            $"{folder.Source}/{folder.Contract} {opts.From:yyyy-MM-dd}..{opts.To:yyyy-MM-dd}: " +
            $"replaced {result.Replaced}, identical {result.Identical}, not in storage {result.MissingInStorage}" +
            (opts.CloserToTicks ? $", kept (the cache open/close farther from the ticks) {result.KeptStored}." : "."));
        Console.WriteLine($"Backup: {result.BackupPath}\n" +
                          $"Log: {result.LogPath}");
        return 0;
    }

    /// <summary>
    /// Куда складывать бэкапы исправлений: явно заданный корень, иначе папка <c>backups</c> рядом с
    /// хранилищем — от его реального пути, если каталог хранилища является ссылкой.
    /// </summary>
    public static string BackupDir(Options opts)
    {
        if (opts.BackupRoot != null)
        {
            return opts.BackupRoot;
        }
        // Trimming the trailing separator matters: for D:\data\ GetDirectoryName would return
        // D:\data itself, which would put the backups inside the storage instead of beside it.
        var dataDir = new DirectoryInfo(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(opts.DataRoot)));
        // ResolveLinkTarget returns null when the folder is not a link. Otherwise the parent of
        // the final target is used, so a root D:\data linked to E:\store\data gives
        // E:\store\backups.
        var resolvedBase = Path.GetDirectoryName(
            (dataDir.ResolveLinkTarget(returnFinalTarget: true) ?? dataDir).FullName)!;
        return Path.Combine(resolvedBase, "backups");
    }
}
