namespace FuturesTester.Statistics.Discovery;

/// <summary>
/// Общий рапорт прогресса перебора, который движок шлёт вызывающему для какого угодно вида оболочки (журнал в
/// консоль, рабочий стол, интерфейс): акт <see cref="Stage"/> (<c>"d0"</c>/<c>"d1"</c>/…/<c>"верификация"/
/// "недостоверные"</c>), <see cref="Done"/> из <see cref="Total"/>, активный шаг <see cref="Step"/> (свёртка,
/// присед, фаза поиска), комбинация (<see cref="Key"/>). Всё опционально — оболочки
/// показывают, что из этого есть.
/// </summary>
public sealed record DiscoveryProgress(string Stage, int Done, int Total, string Step = null, string Key = null);
