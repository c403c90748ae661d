namespace FuturesTester.Web;

/// <summary>
/// Body of POST /api/admin/licenses: <see cref="Action"/> is set, publish, revoke, restore or extend;
/// <see cref="Until"/> is yyyy-MM-dd and is read by set and extend.
/// </summary>
public sealed record AdminLicenseRequest(
    string? Action,
    string? Email,
    string? Name = null,
    string? Note = null,
    bool Cme = false,
    string? Until = null);
