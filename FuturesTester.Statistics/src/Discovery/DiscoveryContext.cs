using System.Collections.Concurrent;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics.Discovery;

/// <summary>
/// Единый контекст открытий: всё, что нужно любому режиму (данные, базовые настройки из окружения, фабрика
/// стратегии и настроек, реестр прогонов, параметры подбора, его план и куда складывать state). Источник плана
/// (файл, сеанс, монитор, интерфейс, редактор) <see cref="DiscoveryRunner"/> не интересует. Фабрика и фабрика
/// настроек строятся вызывающим — чем характерна реализация стратегии и что считается зафиксированным, движок не знает.
/// </summary>
public sealed record DiscoveryContext(
    string Strategy,
    string Root,
    IReadOnlyDictionary<ContractSymbol, Bar[]> Bars,
    IReadOnlyDictionary<string, string> Base,
    Func<IReadOnlyDictionary<string, string>, StrategyDefinition> Build,
    Func<IReadOnlyDictionary<string, string>, AccountProfile, RunSettings> Settings,
    DateOnly From,
    DateOnly To,
    RunRegistry Registry,
    string CodeVersion,
    IReadOnlyList<AccountProfile> Accounts,
    int? Parallelism,
    DiscoveryCriteria Criteria,
    DiscoveryPlan Plan,
    string StateDir,
    string StartFrom = "настройки по умолчанию",
    // Переопределение перебора целиком (④, конструктор): вызывается в конце плана и возвращает доводки как итог
    // прежнего плана, — несколько итераций, пока повторный план не даёт ничего (без доводок «сведение» — та же
    // оценка, что была, и неизменность — условие завершения; связка с нарезкой — после сведения).
    Func<DiscoveryPlan> PlanAtFinal = null
);
