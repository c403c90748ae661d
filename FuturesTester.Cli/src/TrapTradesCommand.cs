/*
 * Exports traps as trades for viewing on a chart. It reuses TrapsCommand.Build for the trap rows
 * and the minute tape, then gathers the minute bars of each trading date inside From..To. For each
 * valid trap on those dates it derives the stop, three R targets and the box-edge target. It
 * replays the exit for each target with TrapTrade.ExitOf. One JSON file holds the continuous
 * minute series and the trades, with all prices converted from ticks.
 */
using System.Text.Json;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Statistics;
using FuturesTester.Web.Lab;
using FuturesTester.Web.Research;

namespace FuturesTester.Cli;

/// <summary>
/// Ловушки с исходом и минутной траекторией — для визуального осмотра на графике.
/// Пишет JSON: минутные бары окна <c>--from … --to</c> и сделки против ловушки
/// с выходом по каждой цели (1R, 2R, 3R и край бокса).
/// </summary>
internal static class TrapTradesCommand
{
    /// <summary>
    /// The order must match the targets and rs arrays below, because all three are indexed by the
    /// same position.
    /// </summary>
    private static readonly string[] Targets = ["1R", "2R", "3R", "edge"];

    public static int Run(Options opts, Instrument instrument)
    {
        var (traps, _, tape) = TrapsCommand.Build(opts, opts.Root);

        // Минутные бары каждого торгового дня внутри окна --from … --to.
        var days = new Dictionary<DateOnly, Bar[]>();
        // At the first bar of a date in the window, the loop counts the run of bars sharing its
        // day index and copies them. For example, bars at indices 10..399 give Range(10, 390). The
        // ContainsKey check skips the later bars of a day that is already collected.
        for (var index = 0; index < tape.Count; index++)
        {
            var date = tape.DayAt(index).Date;
            if (date < opts.From || date > opts.To || days.ContainsKey(date)) continue;
            var count = 0;
            while (index + count < tape.Count && tape.DayIndexAt(index + count) == tape.DayIndexAt(index)) count++;
            days[date] = Enumerable.Range(index, count).Select(tape.RawBar).ToArray();
        }

        var trades = new List<object>();
        // Traps on dates outside the window, or whose outcome is not valid, produce no trade.
        foreach (var r in traps.Where(r => days.ContainsKey(r.TradingDate) && r.Outcome.Valid))
        {
            var minutes = days[r.TradingDate];
            var entryIndex = Array.FindIndex(minutes, m => m.OpenTimeMs == r.Outcome.EntryMs);
            var d = r.Direction;
            var entry = r.Outcome.EntryTicks;
            var risk = r.Outcome.RiskTicks;
            // The stop sits one tick beyond the run extreme, against the trade: for d = -1, a
            // RunExtreme of 5000 gives a stop of 5001.
            var stop = r.RunExtreme - d;
            // A long aims at the box top and a short at the box bottom.
            int? boundary = d > 0 ? r.BoxTop : r.BoxBottom;

            // With entry 5000, risk 8 and d = -1, the targets are 4992, 4984 and 4976. The edge
            // target is kept only when the boundary lies beyond entry in the trade direction;
            // otherwise it is null.
            int?[] targets =
            [
                entry + d * risk, entry + d * 2 * risk, entry + d * 3 * risk,
                boundary - entry is { } dist && dist * d > 0 ? boundary : null,
            ];
            // These are the R values already computed by the research run; each is emitted as
            // trappedR next to the replayed exit for comparison.
            var rs = new double?[] { r.Outcome.R1, r.Outcome.R2, r.Outcome.R3, r.Outcome.REdge };
            trades.Add(new
            {
                tf = r.Tf, side = r.Side, dir = d, part = r.Part, time = r.TimeMs, box = r.BoxStartMs,
                top = instrument.FromTicks(r.BoxTop), bottom = instrument.FromTicks(r.BoxBottom),
                trapStart = r.TrapStartMs, run = instrument.FromTicks(r.RunExtreme),
                entryTime = r.Outcome.EntryMs, entryPrice = instrument.FromTicks(entry),
                stop = instrument.FromTicks(stop), riskTicks = risk,
                targets = Targets.Select((name, i) =>
                {
                    // A null target yields null here, and the Where below drops it from the
                    // output.
                    if (targets[i] is not { } level) return null;
                    var exit = TrapTrade.ExitOf(minutes, entryIndex, r.CutoffMs, d, stop, level, 1);
                    return (object)new { name, price = instrument.FromTicks(level), time = minutes[exit.Index].OpenTimeMs, exitPrice = instrument.FromTicks(exit.Ticks), kind = exit.Kind, trappedR = rs[i] };
                }).Where(x => x != null).ToArray(),
            });
        }

        // Непрерывный минутный ряд в ценах — один файл на всё окно.
        var chartMinutes = days.OrderBy(x => x.Key).SelectMany(x => x.Value)
            .Select(b => new[] { (double)b.OpenTimeMs, instrument.FromTicks(b.Open), instrument.FromTicks(b.High), instrument.FromTicks(b.Low), instrument.FromTicks(b.Close) })
            .ToArray();

        var folder = TrapsCommand.ResearchFolder(opts);
        // From and To are part of the name, so exports for different windows do not overwrite each
        // other.
        var file = $"trap-trades-{opts.Root}-{opts.From:yyyyMMdd}-{opts.To:yyyyMMdd}.json";
        var path = Path.Combine(folder, file);
        File.WriteAllText(path, JsonSerializer.Serialize(new { symbol = opts.Root, tick = (double)instrument.TickSize, minutes = chartMinutes, trades }));
        Console.WriteLine($"{trades.Count} trades, {chartMinutes.Length} minutes: {path}");
        return 0;
    }
}
