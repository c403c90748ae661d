namespace FuturesTester.Web.Cards;

/// <summary>
/// Куда карточки: папка `strategies` рядом с корнем данных —
/// `<корень>/../strategies`, где корень берётся после разрешения
/// junction-а. Детерминированно, без хардкода диска.
/// </summary>
public static class CardFolder
{
    public static string For(string dataRoot)
    {
        // Without trimming, "/srv/data/" would make GetDirectoryName return "/srv/data" itself
        // instead of its parent.
        var dir = new DirectoryInfo(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot)));
        // Опорный путь — ЦЕЛЬ junction-а; обычная папка — как есть.
        var resolved = dir.ResolveLinkTarget(true)?.FullName ?? dir.FullName;
        // For example, data at "/srv/data" gives "/srv/strategies", taken from the junction
        // target's parent when there is one.
        return Path.Combine(Path.GetDirectoryName(resolved)!, "strategies");
    }
}
