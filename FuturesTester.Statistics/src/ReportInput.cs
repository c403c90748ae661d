using System.Collections.Generic;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;

namespace FuturesTester.Statistics;

/// <summary>
/// Один прогон, готовый к отчёту. <paramref name="Part"/> — какая часть периода за
/// запуск: честным считается только «весь период», а половины годятся как проверка
/// устойчивости, не как результат.
/// </summary>
public sealed record ReportInput(
    string Strategy, IReadOnlyDictionary<string, string> Parameters,
    SegmentedRunResult Run, StatisticsSummary Summary, RandomBaselineResult Baseline,
    int VariantsTried, int ForwardViews, RunSettings Settings,
    // По какой части периода прогон — «весь период», «первая половина» и т. п.
    // Половины годятся как проверка устойчивости, но не как результат: честным считается результат
    // по всему периоду.
    string Part = "весь период",
    // Счётный слой: аккаунтовый ход кампании; может отсутствовать.
    AccountLayerResult Account = null);
