using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>Микс вариантов торговли volume profile с разным поведением в зависимости от положения начала дня относительно области стоимости: для каждого типа начала дня «внутри» / «сверху» / «снизу» свой набор сделок (может быть «не торгуем»). Каждый тип работает своим одиночным роботом — границы прошлого дня одни на весь день, но положение цены сегодняшнего открытия определяет, какой набор сценариев действует.</summary>
public sealed class VpMixRobot : IBarStrategy
{
    private readonly MinuteTape _tape;
    private readonly Dictionary<string, VpScenarioRobot> _robots;
    private DateOnly _day;
    private string? _type;

    public VpMixRobot(IReadOnlyDictionary<string, VpScenarioOptions?> chosen,
        MinuteTape tape, IVpMinuteFacts facts)
    {
        _tape = tape;
        _robots = chosen
            .Where(c => c.Value is not null)
            .ToDictionary(c => c.Key, c => new VpScenarioRobot(c.Value!, tape, facts));
    }

    public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
    {
        // Only bars whose open time matches a minute in the tape are handled; a bar with no exact
        // minute is skipped, so the day type is never classified from a shifted minute.
        int i = _tape.LastAtOrBefore(bars.Current.OpenTimeMs);
        if (i < 0 || _tape.TimeAt(i) != bars.Current.OpenTimeMs) return;
        var day = _tape.DayAt(i).Date;
        // A new trading day resets the type, so each day is classified once from its first matched
        // minute and keeps that type all day.
        if (day != _day) { _day = day; _type = null; }
        if (_type is null)
        {
            var (ok, facts) = VpScenarioRobot.Facts(_tape, i, VpLevelSource.Day);
            // While the facts are not ready the type stays null, so the next bar tries again and
            // no scenario trades until then.
            if (!ok) return;
            // Scenario A fitting means the open is inside the area; otherwise an open at or above
            // VAH counts as above and anything else as below. Missing facts give "none", which has
            // no robot.
            _type = facts is { } d
                ? (d.Fits(VpScenario.A) ? "inside" : (d.Start >= d.Area.Vah ? "above" : "below"))
                : "none";
        }
        // Types chosen as "none" were dropped in the constructor, so on such days no robot
        // receives bars.
        if (_robots.TryGetValue(_type, out var robot)) robot.OnBarClosed(bars, execution);
    }
}
