using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Tests.Web;

/// <summary>Small MNQ minute history for the site's data folder, written with the project's own bar file writer.</summary>
public static class MarketData
{
    /// <summary>
    /// Every minute of every CME session from <paramref name="from"/> to <paramref name="to"/> into
    /// the front contract's file: a slow zigzag of ±40 points a day, so boxes, traps and stops all happen.
    /// </summary>
    public static void WriteMnq(string data, DateOnly from, DateOnly to)
    {
        var byContract = new Dictionary<ContractSymbol, List<Bar>>();
        var store = new DataStore(data);
        var price = 16_800 * 4;
        var minute = 0;
        var calendar = SessionCalendar.ForRoot("MNQ");
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            if (calendar.Get(d) is not { } session) continue;
            var contract = ContractRollCalendar.Front("MNQ", d);
            if (!byContract.TryGetValue(contract, out var bars)) byContract[contract] = bars = [];
            for (var ms = session.OpenMs; ms < session.CloseMs; ms += 60_000, minute++)
            {
                if (!SessionCalendar.Contains(session, ms)) continue;
                var step = (minute / 90 % 2 == 0 ? 1 : -1) * (minute % 3 == 0 ? 3 : 1);
                var open = price;
                price += step;
                bars.Add(new Bar(ms, open, Math.Max(open, price) + 2, Math.Min(open, price) - 2, price, 100 + minute % 50));
            }
        }
        foreach (var (symbol, bars) in byContract)
        {
            var path = store.BarPath("cqg", symbol);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            BarFile.Write(path, bars);
        }
    }
}
