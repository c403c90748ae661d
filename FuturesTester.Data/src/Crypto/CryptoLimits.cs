namespace FuturesTester.Data.Crypto;

public sealed record CryptoLimits(
    long BudgetBytes = 20L << 30, // 20 GiB
    long MinFreeBytes = 15L << 30, // 15 GiB
    Func<string, long>? FreeBytesOf = null)
{
    /// <summary>Space left where <paramref name="path" /> is.</summary>
    public long FreeBytes(string path) => FreeBytesOf?.Invoke(path)
        ?? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}
