using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Tests.Statistics;

/// <summary>What a hand-made MNQ day does after the 09:34 New York bar.</summary>
public enum DayShape { Flat, Up, Down, GapAt3 }

/// <summary>
/// Hand-made MNQ minute bars: every minute of each CME session of the front contract, flat at one
/// price; an Up or Down day moves 20 ticks a minute from 09:36 New York up to 100 ticks away, each
/// bar opening at the previous close.
/// </summary>
public static class MinuteBars
{
    public const int Base = 36_000;

    public static Dictionary<ContractSymbol, Bar[]> Mnq(params (DateOnly Date, DayShape Shape)[] days)
    {
        var calendar = SessionCalendar.ForRoot("MNQ");
        var byContract = new Dictionary<ContractSymbol, List<Bar>>();
        foreach (var (date, shape) in days)
        {
            var session = calendar.Get(date) ?? throw new ArgumentException($"{date}: no session");
            var contract = ContractRollCalendar.Front("MNQ", date, calendar);
            if (!byContract.TryGetValue(contract, out var list)) byContract[contract] = list = [];
            var move = TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(9, 35)));
            var gap = TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(3, 0)));
            for (var t = session.OpenMs; t < session.CloseMs; t += SessionCalendar.MinuteMs)
            {
                if (!SessionCalendar.Contains(session, t)) continue;
                if (shape == DayShape.GapAt3 && t >= gap && t < gap + 10 * SessionCalendar.MinuteMs) continue;
                var steps = (int)Math.Clamp((t - move) / SessionCalendar.MinuteMs, 0, 5);
                var price = Base + shape switch { DayShape.Up => 20 * steps, DayShape.Down => -20 * steps, _ => 0 };
                var open = list.Count > 0 && list[^1].OpenTimeMs >= session.OpenMs ? list[^1].Close : price;
                list.Add(new Bar(t, open, Math.Max(open, price), Math.Min(open, price), price, 1));
            }
        }
        return byContract.ToDictionary(x => x.Key, x => x.Value.OrderBy(b => b.OpenTimeMs).ToArray());
    }

    /// <summary>Trading days from <paramref name="from"/>, one shape each, skipping dates without a session.</summary>
    public static (DateOnly, DayShape)[] Days(DateOnly from, params DayShape[] shapes)
    {
        var calendar = SessionCalendar.ForRoot("MNQ");
        var result = new List<(DateOnly, DayShape)>();
        for (var d = from; result.Count < shapes.Length; d = d.AddDays(1))
            if (calendar.Get(d) is not null) result.Add((d, shapes[result.Count]));
        return [.. result];
    }
}
