using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;

namespace FuturesTester.Web;

/// <summary>Стратегия диагностики: каждое утро 09:34–10:00 входит в лонг по рынку со стопом 80 п ниже бара и профитом 80 п выше.</summary>
public sealed class DiagnosticStrategy : IBarStrategy
{
    private readonly List<DiagnosticOrder> orders = new();
    private DateOnly? _submittedOn;

    public IReadOnlyList<DiagnosticOrder> Orders => orders;

    public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
    {
        var bar = bars.Current;
        var openNy = TradingCalendar.ToNewYork(bar.OpenTimeMs);
        var day = TradingCalendar.TradingDate(bar.OpenTimeMs);
        var timeNy = TimeOnly.FromDateTime(openNy);
        // One entry per trading day at most; the window is 09:34 inclusive to 10:00 exclusive, New
        // York time, and nothing is submitted while a position or a pending entry exists.
        if (_submittedOn == day ||
            timeNy < new TimeOnly(9, 34) || timeNy >= new TimeOnly(10, 0) ||
            execution.Position is not null || execution.HasPendingEntry) return;

        // checked makes overflow near the type's limits throw instead of wrapping; for example, a
        // close of 5000 gives a stop of 4920 and a target of 5080.
        var protect = checked(bar.Close - 80);
        var target = checked(bar.Close + 80);
        // A close of 80 or less would give a stop price of zero or below, so that day is skipped
        // and can be tried again on a later bar.
        if (protect <= 0) return;

        execution.SubmitEntry(new EntryRequest(TradeSide.Long, EntryKind.Market, 1, null, protect,
            new[] { new ProfitTarget(target, 1) }));
        orders.Add(new DiagnosticOrder(bar.OpenTimeMs, protect, target));
        _submittedOn = day;
    }
}
