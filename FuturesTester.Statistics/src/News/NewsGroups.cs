/*
 * Fixed blocks of related US release titles, each marked on or off by default, plus a lookup from
 * an event title to its block.
 */
namespace FuturesTester.Statistics.News;

/// <summary>Блок событий (например, все строки CPI).</summary>
public sealed record NewsGroup(string Key, string Name, string Main, string[] Titles, bool OnByDefault);

/// <summary>Готовые блоки событий; ключи включённых по умолчанию — в DefaultKeys.</summary>
public static class NewsGroups
{
    /// <summary>
    /// Each group's Main is also one of its Titles, and no title appears in two groups, so at most
    /// one group matches any title.
    /// </summary>
    public static readonly NewsGroup[] All =
    [
        new("cpi", "CPI", "Core Inflation Rate MoM", ["Core Inflation Rate MoM", "Inflation Rate MoM", "Core Inflation Rate YoY", "Inflation Rate YoY"], true),
        new("nfp", "NFP", "Non Farm Payrolls", ["Non Farm Payrolls", "Unemployment Rate", "Average Hourly Earnings MoM"], true),
        new("fomc", "FOMC", "Fed Interest Rate Decision", ["Fed Interest Rate Decision"], true),
        new("ppi", "Цены производителей PPI", "PPI MoM", ["PPI MoM", "Core PPI MoM"], true),
        new("retail", "Розничные продажи", "Retail Sales MoM", ["Retail Sales MoM", "Retail Sales Ex Autos MoM"], true),
        new("gdp", "ВВП (первая оценка)", "GDP Growth Rate QoQ Adv", ["GDP Growth Rate QoQ Adv"], true),
        new("ism", "ISM (промышленность, услуги)", "ISM Manufacturing PMI", ["ISM Manufacturing PMI", "ISM Services PMI", "ISM Non-Manufacturing PMI"], true),
        new("pce", "Инфляция PCE", "Core PCE Price Index MoM", ["Core PCE Price Index MoM", "PCE Price Index MoM"], true),
        new("jolts", "Вакансии JOLTS", "JOLTs Job Openings", ["JOLTs Job Openings"], true),
        new("claims", "Заявки на пособие (каждый четверг)", "Initial Jobless Claims", ["Initial Jobless Claims"], false),
        new("press", "FOMC: пресс-конференция", "Fed Press Conference", ["Fed Press Conference"], false),
        new("minutes", "FOMC: протокол", "FOMC Minutes", ["FOMC Minutes"], false),
    ];

    /// <summary>
    /// Nine groups are on by default; the weekly claims, the FOMC press conference and the FOMC
    /// minutes are off.
    /// </summary>
    public static IReadOnlySet<string> DefaultKeys { get; } = All.Where(g => g.OnByDefault).Select(g => g.Key).ToHashSet();

    /// <summary>
    /// Matching ignores case but needs the whole title; a title in no group gives null.
    /// </summary>
    public static NewsGroup? Of(string title) =>
        All.FirstOrDefault(g => g.Titles.Contains(title, StringComparer.OrdinalIgnoreCase));
}
