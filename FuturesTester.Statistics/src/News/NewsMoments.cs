namespace FuturesTester.Statistics.News;

/// <summary>
/// Одно «совпадение тревог» — все события группы, сработавшие в одну минуту. Это и есть
/// «правило»: наблюдается одновременное наступление этих событий.
/// </summary>
/// <param name="TimeMs">Минута срабатывания.</param>
/// <param name="Group">Ключ группы событий.</param>
/// <param name="Headline">Заголовок события-лидера.</param>
/// <param name="Events">События минуты из выбранных групп, в порядке заголовков группы.</param>
public sealed record NewsMoment(long TimeMs, string Group, string Headline, IReadOnlyList<NewsEvent> Events)
{
    /// <summary>Событие-лидер.</summary>
    public NewsEvent Main =>
        Events.FirstOrDefault(e => string.Equals(e.Title, Headline, StringComparison.OrdinalIgnoreCase)) ?? Events.FirstOrDefault();
}

/// <summary>Сборка «правил-совпадений» из событий календаря.</summary>
public static class NewsMoments
{
    /// <summary>
    /// События выбранных групп, собранные по минутам срабатывания; каждой минуте — одна группа
    /// и её событие-лидер.
    /// </summary>
    public static IReadOnlyList<NewsMoment> Build(IReadOnlyList<NewsEvent> events, IReadOnlySet<string> groups)
    {
        var result = new List<NewsMoment>();
        bool InGroups(NewsEvent e)
        {
            var group = NewsGroups.Of(e.Title);
            return group != null && groups.Contains(group.Key);
        }

        // Only events from chosen groups are kept, bucketed by exact minute and emitted in time
        // order; an empty minute never arises.
        foreach (var minute in events.Where(InGroups).GroupBy(e => e.TimeMs).OrderBy(g => g.Key))
        {
            // When several chosen groups fire in the same minute, the first one in NewsGroups.All
            // wins, so declaration order sets priority.
            var group = NewsGroups.All.First(g =>
                minute.Any(e => g.Titles.Contains(e.Title, StringComparer.OrdinalIgnoreCase)) && groups.Contains(g.Key));
            // The group's main title leads if it fired this minute; otherwise the first of the
            // group's titles in input order leads.
            var headline = minute.Any(e => string.Equals(e.Title, group.Main, StringComparison.OrdinalIgnoreCase))
                ? group.Main
                : minute.First(e => group.Titles.Contains(e.Title, StringComparer.OrdinalIgnoreCase)).Title;
            // Events of every chosen group in the minute are kept, not just the winning group's;
            // OrderBy is stable, so equal indexes keep input order.
            result.Add(new NewsMoment(minute.Key, group.Key, headline,
                minute.Where(InGroups).OrderBy(e => Array.IndexOf(group.Titles, e.Title)).ToArray()));
        }
        return result;
    }
}
