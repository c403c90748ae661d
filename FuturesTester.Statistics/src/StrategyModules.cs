/*
 * Keeps the registered strategy modules in their input order and looks them up by exact name, and
 * refuses to build when two modules share a name. Find returns null for an unknown name, while Get
 * throws, so callers choose by whether absence is expected. Standard supplies the built-in set.
 * Its news delegate is called only inside the lambdas that build or check a strategy, so the
 * calendar is read at that moment and not when the list is created.
 */
namespace FuturesTester.Statistics;

using FuturesTester.Statistics.Discovery;
using FuturesTester.Statistics.News;
using FuturesTester.Statistics.Strategies;

/// <summary>Реестр стратегий — единственное место, где они регистрируются.</summary>
public sealed class StrategyModules
{
    /// <summary>
    /// Set once in the constructor and never changed afterwards, so every lookup sees the same
    /// modules in the same order.
    /// </summary>
    private readonly List<StrategyModule> _all;

    public StrategyModules(IEnumerable<StrategyModule> modules)
    {
        // Copies the input into a new list, so later changes to the caller's sequence do not reach
        // the registry.
        _all = [.. modules];
        // Names are compared with default case-sensitive string equality, so "BoxTrap" and
        // "boxtrap" are distinct. An empty input registers nothing and raises no error.
        var duplicate = _all.GroupBy(m => m.Name).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new ArgumentException($"Стратегия «{duplicate.Key}» зарегистрирована дважды");
    }

    public IReadOnlyList<StrategyModule> All => _all;

    /// <summary>
    /// Returns null when no module has exactly this name; a difference in letter case is enough to
    /// miss.
    /// </summary>
    public StrategyModule? Find(string name) => _all.FirstOrDefault(m => m.Name == name);

    /// <summary>
    /// For names that must exist; an unknown name raises ArgumentException with the name in the
    /// message.
    /// </summary>
    public StrategyModule Get(string name) =>
        Find(name) ?? throw new ArgumentException($"Нет стратегии «{name}»");

    /// <summary>Стратегии, показываемые в <c>discover</c>.</summary>
    public IReadOnlyList<string> Discoverable =>
        _all.Where(m => m.Discoverable).Select(m => m.Name).ToArray();

    /// <summary>
    /// Встроенный набор стратегий. Фабрики получают на вход календарь <c>news</c>
    /// (запрашивается только при сборке стратегии) и журналы разборов.
    /// </summary>
    public static IReadOnlyList<StrategyModule> Standard(
        Func<IReadOnlyList<NewsEvent>> news) =>
    [
        new(
            StrategyCatalog.Diagnostic.Name, StrategyCatalog.Diagnostic.Title,
            "Диагностическая", "Проверка движка, не стратегия",
            StrategyCatalog.Diagnostic.Description,
            StrategyCatalog.Diagnostic.Parameters,
            [],
            (_, _, _) => StrategyCatalog.Diagnostic,
            _ => StrategyCatalog.Diagnostic.Description,
            Plan: null, Slippage: null, Start: null, NotReady: null),

        new(
            "BoxTrap", "Ловушки боксов (конструктор)", "Ловушки боксов",
            "Вынос за бокс M5/M15/H1 и возврат — сделка против зажатых",
            new BoxTrapOptions().Describe(),
            new BoxTrapOptions().ToParameters(),
            [.. new BoxTrapOptions().ToParameters().Keys],
            (settings, root, logs) =>
                StrategyCatalog.BoxTrap(BoxTrapOptions.ForInstrument(settings, root), logs?.Traps),
            settings => BoxTrapOptions.FromParameters(settings).Describe(),
            DiscoveryPlan.For("BoxTrap"), Optimizable: true,
            CryptoDefaults: new BoxTrapOptions(StopBufferPercent: BoxTrapOptions.CoinStopBufferPercent).ToParameters()),

        new(
            "NewsFade", "Новости: против разгона (конструктор)", "Новости",
            "Против разгона цены перед выходом данных США",
            new NewsFadeOptions().Describe(),
            new NewsFadeOptions().ToParameters(),
            [.. new NewsFadeOptions().ToParameters().Keys.Where(k => k != "groups")],
            (settings, _, logs) =>
                StrategyCatalog.NewsFade(NewsFadeOptions.FromParameters(settings), news(), logs?.News),
            settings => NewsFadeOptions.FromParameters(settings).Describe(),
            DiscoveryPlan.For("NewsFade"), Optimizable: true,
            Slippage: settings => NewsFadeOptions.FromParameters(settings).SlippageTicks,
            NotReady: () => news().Count == 0
                ? "Календаря новостей нет: запустите news-import" : null),
    ];
}
