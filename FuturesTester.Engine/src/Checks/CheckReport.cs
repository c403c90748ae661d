namespace FuturesTester.Engine.Checks;

/// <summary>
/// データ検査の 1 件。 <paramref name="Topic"/> は検査項目のキー。
/// <paramref name="Level"/> はその項目の段階。
/// </summary>
public sealed record CheckItem(
    string Topic,
    CheckLevel Level,
    string Words,
    IReadOnlyList<string>? Details = null)
{
}

/// <summary>
/// データ検査の結果一式。 <see cref="Level"/> は項目の中で最も重い段階に一致する(項目が無ければ Red)。
/// </summary>
public sealed record CheckReport(
    string Root,
    IReadOnlyList<CheckItem> Items)
{
    /// <summary>報告全体の段階: 項目の中で最も重い段階、 項目が無ければ Red。</summary>
    public CheckLevel Level => Items.Count == 0 ? CheckLevel.Red : Items.Max(i => i.Level);
}
