namespace FuturesTester.Data.Crypto;

/// <summary>How a download from the Binance archive ended.</summary>
public enum DownloadStatus
{
    /// <summary>Checked against its checksum and moved into place.</summary>
    Ok,
    /// <summary>The archive does not have the file.</summary>
    NotInArchive,
    /// <summary>Anything else went wrong.</summary>
    Failed,
}
