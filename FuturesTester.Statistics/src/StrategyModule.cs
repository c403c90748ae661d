namespace FuturesTester.Statistics;

using FuturesTester.Engine;
using FuturesTester.Statistics.Discovery;

/// <summary>
/// Тип стратегии: поведение прогонов и калибровки, выраженное данными реестра.
/// </summary>
/// <param name="FitSweep">Прогрев и параметры свёртки; null — не подгоняется.</param>
/// <param name="FitSlippage">Проскальзывание для подгонки (зависит от стратегии); null — не задаётся.</param>
/// <param name="Discoverable">Показывать в списке <c>discover</c>.</param>
/// <param name="Prepare">Подготовка параметров перед прогоном; null — без подготовки.</param>
/// <param name="FitBlocker">
/// Чего не хватает свёртке здесь и сейчас (календаря новостей, например): причина отказа или null.
/// </param>
/// <param name="CanCalibrateEntry">Параметризован момент входа.</param>
/// <param name="DescribeParameters">Пример полных параметров.</param>
public sealed record StrategyModule(
    string Name,
    string Label,
    string Group,
    string Summary,
    string Description,
    IReadOnlyDictionary<string, string> Settings,
    IReadOnlyList<string> PortfolioKeys,
    Func<IReadOnlyDictionary<string, string>, string, StrategyLogs?, StrategyDefinition> Build,
    Func<IReadOnlyDictionary<string, string>, string> Describe,
    DiscoveryPlan? FitSweep,
    bool Discoverable,
    bool CanCalibrateEntry = false,
    bool SupportsTime = false,
    bool SupportsCancelReason = false,
    Func<IReadOnlyDictionary<string, string>, int>? FitSlippage = null,
    Func<IReadOnlyDictionary<string, string>, IReadOnlyDictionary<string, string>>? Prepare = null,
    Func<string?>? FitBlocker = null,
    IReadOnlyDictionary<string, string>? DescribeParameters = null);
