namespace FuturesTester.Web;

/// <summary>
/// One offered version, as the update site's manifest gives it for a channel. <see cref="File"/> is
/// the installer's name beside the manifest; <see cref="Size"/> (bytes) and <see cref="Sha256"/>
/// (hex) are what the download must match. An important version cannot be postponed.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string File,
    long Size,
    string Sha256,
    string? Summary = null,
    string[]? Notes = null,
    bool Important = false);

/// <summary>
/// A started install, kept in <c>updates/pending.json</c> until the next start tells whether the
/// version took: <see cref="File"/> is the full path of the downloaded installer.
/// </summary>
public sealed record PendingUpdate(
    string Version,
    string File,
    string Sha256,
    string? Summary,
    string[]? Notes);
