using FuturesTester.Statistics.Optimization;

namespace FuturesTester.Web;

public sealed partial class TestService
{
    /// <summary>
    /// Итог перебора для /api/test/optimize/{id}: ярлык рынка, период поиска, разбиение, порог
    /// случайности и строки сочетаний — в виде, готовом для JSON.
    /// </summary>
    private static object OptimizationDto(OptimizationResult result, string market) => new
    {
        Market = market,
        result.Strategy,
        From = result.From.ToString("yyyy-MM-dd"),
        SearchTo = result.SearchTo.ToString("yyyy-MM-dd"),
        Split = result.Periods is not { } p ? null : new
        {
            BackFrom = p.BackFrom.ToString("yyyy-MM-dd"),
            BackTo = p.BackTo.ToString("yyyy-MM-dd"),
            ForwardFrom = p.ForwardFrom.ToString("yyyy-MM-dd"),
            ForwardTo = p.ForwardTo.ToString("yyyy-MM-dd"),
            FinalFrom = p.FinalFrom?.ToString("yyyy-MM-dd"),
            FinalTo = p.FinalTo?.ToString("yyyy-MM-dd")
        },
        result.Combinations,
        result.Evaluated,
        result.Cancelled,
        result.Threshold,
        result.MinTrades,
        result.VariantsTried,
        result.Rows
    };
}
