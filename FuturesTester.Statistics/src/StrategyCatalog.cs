using FuturesTester.Engine.Replay;
using FuturesTester.Statistics.News;
using FuturesTester.Statistics.Strategies;

namespace FuturesTester.Statistics;

/// <summary>
/// Что именно прогонять: имя, описание, параметры и фабрика стратегии на сегмент.
/// Параметры — ровно то, что ушло в конструктор: по ним прогон записывается в реестр.
/// </summary>
public sealed record StrategyDefinition(
    string Name,
    string Title,
    string Description,
    IReadOnlyDictionary<string, string> Parameters,
    Func<SegmentContext, IBarStrategy> Factory);

/// <summary>Каталог готовых стратегий: по имени даёт определение с уже связанной фабрикой.</summary>
public static class StrategyCatalog
{
    /// <summary>
    /// These names are what Find matches and what runs are recorded under in the registry; renaming
    /// one splits its history into a new strategy.
    /// </summary>
    public const string BoxTrapName = "BoxTrap";
    public const string NewsFadeName = "NewsFade";

    /// <summary>
    /// Ловушки боксов по одному конкретному набору параметров. <paramref name="log"/> — куда класть
    /// карточки ловушек для отчёта.
    /// </summary>
    public static StrategyDefinition BoxTrap(BoxTrapOptions options, ICollection<BoxTrapSetup>? log = null) =>
        new(BoxTrapName,
            "Ловушки боксов (конструктор)",
            options.Describe(),
            options.ToParameters(),
            context => new BoxTrapStrategy(options, context.Levels, log));

    /// <summary>
    /// Новости против разгона по одному набору параметров. Новости календаря разбираются один раз
    /// (<see cref="NewsMoments.Build"/>), и каждая стратегия на сегмент получает уже готовый разбор.
    /// </summary>
    public static StrategyDefinition NewsFade(NewsFadeOptions options,
        IReadOnlyList<NewsEvent> calendar, ICollection<NewsSetup>? log = null)
    {
        // The calendar is parsed once here, outside the factory, so every segment shares the same
        // moments instead of re-parsing per segment.
        var moments = NewsMoments.Build(calendar, options.GroupSet);
        // The factory captures options and moments; each segment gets a new strategy object, but
        // they share these captured values.
        return new StrategyDefinition(NewsFadeName,
            "Новости: против разгона (конструктор)",
            options.Describe(),
            options.ToParameters(),
            // Цены уровней берутся из снимка уровней сегмента; исключённые из торговли не берутся.
            context => new NewsFadeStrategy(options, moments,
                () => context.Levels.Snapshot(new FuturesTester.Levels.LevelOptions(3, 3, 50, 30))
                    .Levels
                    .Where(l => !l.ExcludeFromTrading)
                    .Select(l => l.PriceTicks)
                    .ToArray(),
                log));
    }

    /// <summary>Стратегия по имени или null, если такой нет.</summary>
    public static StrategyDefinition? Find(string name) =>
        All.FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// Диагностическая стратегия — намеренно тривиальная, в торговую не играет. Её назначение в
    /// ином — проверить, что весь путь «стратегия → исполнение → статистика» в принципе работает
    /// и даёт статистику, превышающую шум. Если на ней вылезает что-то некрасивое — это находка в
    /// движке или конвейере, а не в стратегии, и такую находку нельзя получить иначе, как взяв в
    /// качестве подопытного что-то заведомо простое.
    /// </summary>
    public static readonly StrategyDefinition Diagnostic = new(
        "DiagnosticLong",
        "Диагностическая: одна покупка в день",
        "Заведомо простая проверка пути «стратегия → исполнение → статистика», не поиск преимущества: одна покупка по рынку после 09:34 по Нью-Йорку, стоп и цель по 80 тиков от закрытия.",
        new Dictionary<string, string>
        {
            ["entry"] = "09:34-10:00 NY, one long per day",
            ["stop_ticks"] = "80",
            ["target_ticks"] = "80",
            ["quantity"] = "1",
        },
        _ => new DiagnosticLong());

    /// <summary>
    /// Все известные стратегии; по ним ищет <see cref="Find"/>.
    /// </summary>
    public static IReadOnlyList<StrategyDefinition> All { get; } =
    [
        Diagnostic,
        BoxTrap(new BoxTrapOptions(15, TrapSides.Both, TrapEntry.Confirm, 3, TrapStop.Extreme,
            1, 1, TrapTarget.Edge, 2, 0, TrapSizing.Risk, 300, 1,
            Asia: true, Europe: true, Us: true, BoxAcceptBars: 12,
            BoxTolerance: 0.3, BoxBack: 0.25)),
        NewsFade(new NewsFadeOptions("cpi,nfp,fomc,ppi,retail,gdp,ism,pce,jolts", 5, 120, 3,
            true, 1.5, NewsExit.Time, NewsStop.None, 1.5, 0.25, 6, 2, 1, 4,
            TrapSizing.Risk, 200, 5),
            Array.Empty<NewsEvent>()),
    ];
}
