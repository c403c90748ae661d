/*
 * Steps through a finished replay bar by bar for a chart. ReplayTimeline holds the precomputed
 * frames, the run's fills and orders, and a cursor. Next and Previous move the cursor under one
 * lock, and Current reads it. Each call returns a fresh TimelineState built from the cursor: the
 * bars up to it, that frame's levels and position, the fills up to its bar, and trades rebuilt
 * from those fills. A cursor of -1 shows an empty chart.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using FuturesTester.Data;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using System.Linq;
using FuturesTester.Levels;
using Microsoft.AspNetCore.Http;

namespace FuturesTester.Web;

/// <summary>
/// Immutable snapshot for one cursor position; Halt and HaltDetails are filled only at the last
/// frame.
/// </summary>
public sealed record TimelineState(
    DateOnly TradingDate,
    long? CurrentBarMs,
    IReadOnlyList<ChartBar> Bars,
    IReadOnlyList<ChartLevel> Levels,
    IReadOnlyList<ChartFill> Fills,
    IReadOnlyList<TradeView> Trades,
    PositionView? Position,
    bool LevelsReady,
    bool CanNext,
    bool CanPrevious,
    bool AtEnd,
    string? Halt,
    string? HaltDetails,
    string? HistoryWarning,
    int DailyHistory = 0,
    int WeeklyHistory = 0,
    int MonthlyHistory = 0);

public sealed class ReplayTimeline
{
    private readonly IReadOnlyList<ReplayFrame> _frames;
    private readonly IReadOnlyList<ExecutionFill> _fills;
    private readonly IReadOnlyList<DiagnosticOrder> _orders;
    private readonly RunResult _result;
    private readonly object _gate = new();
    private readonly string? _historyWarning;
    /// <summary>
    /// Index of the last shown frame, from -1 (before the first bar) to frames.Count - 1; it is
    /// read and changed only under _gate.
    /// </summary>
    private int _cursor;
    public ReplayTimeline(DateOnly date, IReadOnlyList<ReplayFrame> frames, RunResult result,
        IReadOnlyList<DiagnosticOrder> orders, int initialCursor = -1, string? historyWarning = null)
    {
        if (initialCursor < -1 || initialCursor >= frames.Count) throw new ArgumentOutOfRangeException(nameof(initialCursor));
        TradingDate = date;
        _frames = frames;
        _fills = result.Fills;
        _orders = orders;
        _result = result;
        _cursor = initialCursor;
        _historyWarning = historyWarning;
    }
    public DateOnly TradingDate { get; }
    public TimelineState Current() { lock (_gate) return CurrentLocked(); }

    private TimelineState CurrentLocked()
    {
        // shown counts the frames up to and including the cursor: cursor 2 shows bars 0, 1 and 2,
        // and cursor -1 shows none.
        var shown = _cursor + 1;
        long? current = _cursor < 0 ? null : _frames[_cursor].Bar.OpenTimeMs;
        var bars = _frames.Take(shown).Select(x => new ChartBar(x.Bar.OpenTimeMs, x.Bar.Open, x.Bar.High, x.Bar.Low, x.Bar.Close)).ToArray();
        var levels = _cursor < 0 ? [] : _frames[_cursor].Levels.Levels.Select(x => new ChartLevel(x.Period.ToString(), x.Kind.ToString(),
            x.PriceTicks, x.BreakStatus.ToString(), x.IsProvisional, x.ExcludeFromTrading)).ToArray();
        // Fills are cut by bar open time, so a fill on the current bar is shown but none from
        // later bars are.
        var fills = current is null
            ? System.Array.Empty<ExecutionFill>()
            : _fills.Where(x => x.BarOpenMs <= current.Value).ToArray();
        var chartFills = fills.Select(x => new ChartFill(x.BarOpenMs, x.PriceTicks, x.Quantity, x.Side.ToString(), x.Reason.ToString())).ToArray();
        // With no frames the cursor stays -1, which equals Count - 1, so an empty timeline is at
        // its end at once.
        bool atEnd = _cursor == _frames.Count - 1;
        var snapshot = _cursor >= 0 ? _frames[_cursor].Levels : null;
        // Levels count as ready only when the snapshot is both ready for trading and has complete
        // history; the halt reason appears only at the end and only if the run halted.
        return new(TradingDate, current, bars, levels, chartFills, Trades(fills),
            _cursor >= 0 ? _frames[_cursor].Position : null,
            snapshot is not null && snapshot.IsReadyForTrading && snapshot.IsHistoryComplete, _cursor < _frames.Count - 1,
            _cursor >= 0, atEnd,
            atEnd && _result.Halt != RunHalt.None ? _result.Halt.ToString() : null, atEnd ? _result.HaltDetails : null,
            _historyWarning,
            snapshot?.DailyHistory ?? 0, snapshot?.WeeklyHistory ?? 0, snapshot?.MonthlyHistory ?? 0);
    }

    /// <summary>
    /// Both moves clamp at the ends instead of throwing, so extra steps past either end return the
    /// same state.
    /// </summary>
    public TimelineState Next() { lock (_gate) { if (_cursor < _frames.Count - 1) _cursor++; return CurrentLocked(); } }
    public TimelineState Previous() { lock (_gate) { if (_cursor >= 0) _cursor--; return CurrentLocked(); } }

    /// <summary>
    /// Pairs fills into trades in list order. Each Entry fill starts a new numbered trade that
    /// opens with its commission as a loss. Later fills lower the remaining quantity, add gross
    /// minus commission, and set ExitTimeMs. For example, an entry of 2 followed by exits of 1 and
    /// 1 leaves 1 remaining (open), then 0 (closed). Fills that arrive with no open trade are
    /// skipped. A new entry starts a new row even if the previous trade still had quantity left.
    /// </summary>
    private IReadOnlyList<TradeView> Trades(IReadOnlyList<ExecutionFill> fills)
    {
        List<TradeView> list = [];
        TradeView? open = null; var remaining = 0;
        foreach (var fill in fills)
        {
            if (fill.Reason == FillReason.Entry)
            {
                // Stop and target come from the first order whose submit time matches the fill's,
                // and stay null when none matches.
                var order = _orders.FirstOrDefault(x => x.SubmittedAtMs == fill.EntrySubmittedAtMs);
                open = new(list.Count + 1, fill.Side.ToString(), fill.Quantity, fill.BarOpenMs, null, fill.PriceTicks,
                    order?.StopPriceTicks, order?.TargetPriceTicks, -fill.CommissionDollars, true);
                list.Add(open); remaining = fill.Quantity; continue;
            }
            if (open is null) continue;
            remaining -= fill.Quantity;
            open = open with
            {
                ExitTimeMs = fill.BarOpenMs,
                RealizedDollars = open.RealizedDollars + fill.GrossDollars - fill.CommissionDollars,
                IsOpen = remaining > 0
            };
            // The TradeView is replaced rather than changed, and the open trade is always the last
            // row because only entries append.
            list[list.Count - 1] = open;
            if (remaining == 0) open = null;
        }
        return list;
    }
}
