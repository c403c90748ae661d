using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Tests.Research;

/// <summary>Hand-made MNQ minute tapes: one bar per New York minute of a daily window, priced by the test.</summary>
internal static class ResearchTape
{
    public const string Root = "MNQ";
    public static readonly SessionCalendar Calendar = SessionCalendar.ForRoot(Root);
    public static readonly Instrument Instrument = Instrument.ByRoot(Root);

    /// <summary>Flat minute: open and close at <paramref name="price"/>, two ticks either way.</summary>
    public static Bar Flat(long ms, int price) => new(ms, price, price + 2, price - 2, price, 10);

    /// <summary>New York time on a date, UTC ms.</summary>
    public static long Ny(DateOnly date, int hour, int minute) => TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(hour, minute)));

    /// <summary>
    /// Every trading day from..to gets the minutes first..last (New York, inside the session);
    /// <paramref name="bar"/> prices each one (day number from 0, minute open ms) or drops it with null.
    /// </summary>
    public static ContinuousSeries Series(DateOnly from, DateOnly to, TimeOnly first, TimeOnly last, Func<int, DateOnly, long, Bar?> bar)
    {
        var byContract = new Dictionary<ContractSymbol, List<Bar>>();
        var day = 0;
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            if (Calendar.Get(date) is not { } session) continue;
            var contract = ContractRollCalendar.Front(Root, date, Calendar);
            if (!byContract.TryGetValue(contract, out var list)) byContract[contract] = list = [];
            for (var t = Ny(date, first.Hour, first.Minute); t <= Ny(date, last.Hour, last.Minute); t += 60_000L)
                if (SessionCalendar.Contains(session, t) && bar(day, date, t) is { } b) list.Add(b);
            day++;
        }
        return new ContinuousSeries(Root, from, to, byContract.ToDictionary(x => x.Key, x => x.Value.ToArray()), Calendar);
    }

    /// <summary>A random walk of minutes, the same for the same seed.</summary>
    public static ContinuousSeries Walk(DateOnly from, DateOnly to, int seed)
    {
        var random = new Random(seed);
        var price = 20_000;
        return Series(from, to, new TimeOnly(9, 0), new TimeOnly(16, 59), (_, _, t) =>
        {
            var open = price;
            price += random.Next(-6, 7);
            return new Bar(t, open, Math.Max(open, price) + random.Next(0, 3), Math.Min(open, price) - random.Next(0, 3), price, 10);
        });
    }
}

/// <summary>No tick days stored: no big trades.</summary>
internal sealed class NoTicks : ITickDays
{
    public IReadOnlyList<Tick>? Load(ContractSymbol contract, DateOnly tradingDate) => null;
}
