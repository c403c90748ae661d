using FuturesTester.Data.Calendar;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels.Boxes;
using FuturesTester.Statistics.News;

namespace FuturesTester.Statistics.Strategies;

/// <summary>
/// What <see cref="NewsFadeStrategy"/> submitted for one news moment: the news it traded, the
/// side, the run it faded, the ATR it measured that run by, and the entry, stop and target it
/// asked for.
/// <para>
/// <see cref="RunTicks"/> is the move from the window's extreme to the entry reference in the
/// direction that was faded. <see cref="EntryRefTicks"/> and <see cref="StopTicks"/> are the
/// requested prices, not fills.
/// </para>
/// </summary>
public sealed record NewsSetup(
    long SubmittedAtMs,
    long NewsMs,
    string Group,
    string Headline,
    string Titles,
    double? Actual,
    double? Forecast,
    double? Previous,
    string Side,
    int RunTicks,
    double RunAtr,
    double AtrTicks,
    int EntryRefTicks,
    int StopTicks,
    int? TargetTicks,
    long ExitAfterMs);

/// <summary>
/// The news strategy: <see cref="NewsFadeOptions.LeadMinutes"/> before each news moment, if the
/// last <see cref="NewsFadeOptions.WindowMinutes"/> minutes ran at least <c>RunAtr</c> times the
/// 5-minute ATR, enter a market order against that run.
/// <para>
/// With <see cref="NewsFadeOptions.RequireLevel"/>, a level must sit within <c>LevelAtr</c> ATRs
/// of the entry or of the run's extreme. The stop is a level or StopMaxAtr-based, the target the
/// nearest level far enough in the trade's direction, the exit a clock at
/// <c>ExitMinutes</c> after the news, and the size fixed or from a dollar risk budget.
/// </para>
/// </summary>
public sealed class NewsFadeStrategy : IBarStrategy, IClosedBarObserver
{
    /// <summary>
    /// One minute in milliseconds; every minute offset below is built from it.
    /// </summary>
    private const long M = 60_000;

    private readonly NewsFadeOptions _options;
    private readonly IReadOnlyList<NewsMoment> _moments;
    private readonly Func<IReadOnlyList<int>> _levels;
    private readonly ICollection<NewsSetup>? _log;

    // 5-minute bars for the ATR — a shrinking bar count restarts the ATR below.
    private readonly BoxObserver _m5 = new(5, BoxOptions.Frozen);
    /// <summary>
    /// One ATR value per 5-minute bar, index-aligned with _m5.Bars, so extending it only needs the
    /// bars past _atr.Count.
    /// </summary>
    private readonly List<double> _atr = [];

    private int _next;
    private long? _exitAfterMs;

    public NewsFadeStrategy(
        NewsFadeOptions options,
        IReadOnlyList<NewsMoment> moments,
        Func<IReadOnlyList<int>> levels,
        ICollection<NewsSetup>? log = null)
    {
        _options = options;
        _moments = moments;
        _levels = levels;
        _log = log;
    }

    public void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
    {
        var before = _m5.Bars.Count;
        _m5.OnBarClosed(bar, session, segment, accumulatedAdjustmentTicks);
        // A shorter bar list means the observer started over, so the old ATR values no longer line
        // up with its bars.
        if (_m5.Bars.Count < before) _atr.Clear();

        var bars = _m5.Bars;
        for (var i = _atr.Count; i < bars.Count; i++)
        {
            var prevClose = i > 0 ? bars[i - 1].Close : bars[i].Close;
            var tr = Math.Max(bars[i].High, prevClose) - Math.Min(bars[i].Low, prevClose);
            // For the first 14 bars this is a plain running mean of true range, then a 14-period
            // Wilder smoothing. For example, at i=1 it is (atr0 + tr) / 2, and from i=14 it is
            // (prev * 13 + tr) / 14.
            _atr.Add(i == 0 ? tr : i < 14 ? (_atr[i - 1] * i + tr) / (i + 1) : (_atr[i - 1] * 13 + tr) / 14);
        }
    }

    public void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution)
    {
        var now = bars.Current;
        var open = now.OpenTimeMs;

        // The exit is a clock: flatten on the first bar opening at or after it; an entry that
        // never filled clears it.
        if (_exitAfterMs is { } exit)
        {
            // Flat with nothing pending means the entry never filled or the position already
            // closed, so the clock is dropped.
            if (execution.Position is null && !execution.HasPendingEntry) _exitAfterMs = null;
            else if (open >= exit && execution.Position is not null)
            {
                // The exit waits for an open position. A pending entry keeps the clock alive and
                // is closed on a later bar.
                execution.ExitMarket();
                _exitAfterMs = null;
            }
        }

        var lead = _options.LeadMinutes * M;
        while (_next < _moments.Count && _moments[_next].TimeMs - lead <= open) _next++;
        // Every moment's anchor has already passed, so nothing is left to trade.
        if (_next >= _moments.Count) return;
        var moment = _moments[_next];

        var anchor = moment.TimeMs - lead;
        // The loop above leaves anchor > open. This acts only on a bar opening within the minute
        // before the anchor, and a later moment waits for its own minute.
        if (open < anchor - M) return;

        // The moment is consumed even when a position or pending entry blocks the trade, so it is
        // never retried.
        _next++;
        if (execution.Position is not null || execution.HasPendingEntry) return;
        Decide(bars, now, moment, execution);
    }

    private void Decide(ClosedBarsView bars, Bar now, NewsMoment moment, ExecutionEngine execution)
    {
        var atr = _atr.Count > 0 ? _atr[^1] : 0;
        // No 5-minute bar has closed yet, or there was no range at all. The run test would then be
        // meaningless.
        if (atr <= 0) return;

        // The run window: the bars of the last WindowMinutes minutes, by their highs and lows.
        var start = now.OpenTimeMs - (_options.WindowMinutes - 1) * M;
        var high = int.MinValue;
        var low = int.MaxValue;
        // If no bar is in the window, high stays int.MinValue and low stays int.MaxValue.
        for (var i = bars.Count - 1; i >= 0 && bars[i].OpenTimeMs >= start; i--)
        {
            high = Math.Max(high, bars[i].High);
            low = Math.Min(low, bars[i].Low);
        }

        var anchorPrice = now.Close;
        var rise = anchorPrice - low;
        var fall = high - anchorPrice;
        int side;

        // A tie between the two moves goes to the short side.
        if (rise >= fall && rise >= _options.RunAtr * atr) side = -1;   // an up move, faded
        else if (fall > rise && fall >= _options.RunAtr * atr) side = 1; // a down move, faded
        else return;                                                    // no run worth trading

        var extreme = side < 0 ? high : low; // the run's end — a stop candidate

        var levels = _levels();

        if (_options.RequireLevel &&
            !levels.Any(l => Math.Abs(l - anchorPrice) <= _options.LevelAtr * atr ||
                             Math.Abs(l - extreme) <= _options.LevelAtr * atr)) return;

        var entry = anchorPrice;

        // Stop: the nearest level or the run's end on the wrong side, at least StopMinAtr away,
        // a buffer beyond it when it sits within StopMaxAtr of the entry; else StopMaxAtr past
        // the entry. A short's stop is above the entry.
        var nearest = levels
            .Append(extreme)
            .Where(l => (l - entry) * -side >= _options.StopMinAtr * atr)
            .OrderBy(l => Math.Abs(l - entry))
            .ToArray();
        // The cap is never below one tick. For example, with StopMaxAtr 1.5 and an ATR of 8 it is
        // 12 ticks.
        var cap = Math.Max(1, (int)Math.Round(_options.StopMaxAtr * atr));
        int stop;

        if (_options.Stop == NewsStop.Level)
        {
            // A level beyond the cap is ignored and the stop sits exactly cap ticks past the
            // entry. The buffer is at least one tick past the level.
            stop = nearest.Length > 0 && Math.Abs(nearest[0] - entry) <= cap
                ? nearest[0] - side * Math.Max(1, (int)Math.Round(_options.StopBufferAtr * atr))
                : entry - side * cap;
        }
        else stop = side < 0 ? entry + Math.Max(entry / 5, 1) : Math.Max(1, entry - entry / 5);

        // Target: the nearest level at least TargetMinAtr into the trade's direction.
        int? target = null;
        // Without a target the trade leaves only by stop or clock.
        if (_options.Exit == NewsExit.Level)
        {
            // Levels nearer than one tick or TargetMinAtr ATRs ahead are skipped, so the target is
            // never at the entry.
            var ahead = levels
                .Where(l => (l - entry) * side >= Math.Max(1, _options.TargetMinAtr * atr))
                .OrderBy(l => Math.Abs(l - entry))
                .ToArray();
            if (ahead.Length > 0) target = ahead[0];
        }

        var contracts = _options.Contracts;

        if (_options.Sizing == TrapSizing.Risk)
        {
            // Contracts = risk budget / per-contract cost of being stopped out.
            var distance = _options.Stop == NewsStop.Level ? Math.Abs(entry - stop) : Math.Max(1, (int)Math.Round(atr));
            var perContract = CostModel.PerContract(
                execution, side > 0 ? TradeSide.Long : TradeSide.Short, entry,
                checked(entry - side * distance), EntryKind.Market, now.OpenTimeMs + M);

            // The result is rounded down, so risk per trade never exceeds RiskDollars at the
            // modelled cost.
            contracts = (int)Math.Floor(_options.RiskDollars / perContract);
            if (contracts < 1) return; // the budget does not buy one contract
        }

        // A fixed or risk-based size is clipped to what the engine allows.
        contracts = Math.Min(contracts, execution.MaxContracts);

        var submitted = execution.SubmitEntry(new EntryRequest(
            side > 0 ? TradeSide.Long : TradeSide.Short,
            EntryKind.Market,
            contracts,
            null,
            stop,
            target is { } t2 ? [new ProfitTarget(t2, contracts)] : []));

        // A refused entry starts no clock and writes no log row.
        if (!submitted) return;

        // The exit bar opens one minute before ExitMinutes after the news. For example,
        // ExitMinutes 10 gives news + 9 minutes.
        _exitAfterMs = moment.TimeMs + (_options.ExitMinutes - 1) * M;

        var main = moment.Main;
        _log?.Add(new NewsSetup(
            now.OpenTimeMs,
            moment.TimeMs,
            moment.Group,
            moment.Headline,
            string.Join(" · ", moment.Events.Select(e => e.Title)),
            main?.Actual,
            main?.Forecast,
            main?.Previous,
            side < 0 ? "short" : "long",
            side < 0 ? rise : fall,
            Math.Round((side < 0 ? rise : fall) / atr, 2),
            Math.Round(atr, 2),
            entry,
            stop,
            target,
            _exitAfterMs.Value));
    }
}
