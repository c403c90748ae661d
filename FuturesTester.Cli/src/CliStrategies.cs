using FuturesTester.Statistics;
using FuturesTester.Statistics.News;

namespace FuturesTester.Cli;

/// <summary>
/// The strategies the CLI can run: the shared standard catalog, with its news factory bound to
/// the calendar file in the store.
/// </summary>
internal static class CliStrategies
{
    public static StrategyModule Get(string dataRoot, string strategy)
    {
        // Lazy, so the news calendar file is read only if a chosen strategy asks for it, and at
        // most once.
        Lazy<IReadOnlyList<NewsEvent>> news = new(() => NewsCalendar.Load(NewsCalendar.DefaultPath(dataRoot)));
        return new StrategyModules(StrategyModules.Standard(() => news.Value)).Get(strategy);
    }
}
