namespace FuturesTester.Web.Research;

/// <summary>
/// Order placement options for the Research page: the price band and the
/// optional engine logic settings.
/// </summary>
public sealed record OrderLogicOptions(
    double Band = 0.25,
    TraderLogicOptions? Logic = null)
{
    /// <summary>Resolved engine logic (null → defaults).</summary>
    public TraderLogicOptions L => Logic ?? new TraderLogicOptions(
        8, 6, 15, 5, 3, 5, 40);
}
