using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;

namespace FuturesTester.Statistics.Strategies;

/// A diagnostic: once per trading day, one market long on the first bar between 09:34 and
/// 10:00 New York time with no position, with an 80-tick stop and an 80-tick target.
public sealed class DiagnosticLong : IBarStrategy
{
    private DateOnly? _done;

    public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
    {
        Bar bar = bars.Current;
        DateTime time = TradingCalendar.ToNewYork(bar.OpenTimeMs);
        DateOnly day = TradingCalendar.TradingDate(bar.OpenTimeMs);
        TimeOnly clock = TimeOnly.FromDateTime(time);
        // The date check skips bars whose New York calendar date differs from the trading date,
        // such as evening bars opening the next session.
        if (_done == day || DateOnly.FromDateTime(time) != day
            || clock < new TimeOnly(9, 34) || clock >= new TimeOnly(10, 0)
            || execution.Position is not null || execution.HasPendingEntry)
            return;

        // Stop and target are 80 ticks off the bar close, not the fill price.
        execution.SubmitEntry(new EntryRequest(TradeSide.Long, EntryKind.Market, 1, null, bar.Close - 80,
            [new ProfitTarget(bar.Close + 80, 1)]));
        // Set only after submission, so a day is spent even if the engine rejects the entry.
        _done = day;
    }
}
