namespace FuturesTester.Web.Research;

/// <summary>
/// Имена столбцов признаков — числовых и категорий — и маски условий по ним.
/// </summary>
public sealed class FeatureNames(string[] numbers, string[] categories)
{
    /// <summary>Признаки места, как их строит <see cref="SetupRules.Features"/>.</summary>
    public static FeatureNames Default { get; } = new(SetupRules.Numbers, SetupRules.Categories);

    /// <summary>Имена числовых признаков, по порядку столбцов.</summary>
    public string[] Numbers { get; } = numbers;

    /// <summary>Имена категорий, по порядку столбцов.</summary>
    public string[] Categories { get; } = categories;

    /// <summary>
    /// Бит j (слово j &gt;&gt; 6) поднят, когда строка <c>rows[j]</c> выполняет условие: категория равна
    /// <see cref="SetupRuleCondition.Value"/>, число — не меньше порога при <c>&gt;=</c>, иначе не больше.
    /// </summary>
    public ulong[] Mask(SetupRuleCondition c, int[] rows, (double[] Numbers, string[] Categories)[] feats)
    {
        var mask = new ulong[(rows.Length + 63) / 64];
        var k = c.Value is not null ? Array.IndexOf(Categories, c.Feature) : Array.IndexOf(Numbers, c.Feature);
        for (var i = 0; i < rows.Length; i++)
        {
            var f = feats[rows[i]];
            var ok = c.Value is not null ? f.Categories[k] == c.Value
                : c.Op == ">=" ? f.Numbers[k] >= c.Threshold : f.Numbers[k] <= c.Threshold;
            if (ok) mask[i >> 6] |= 1UL << i;
        }
        return mask;
    }
}
