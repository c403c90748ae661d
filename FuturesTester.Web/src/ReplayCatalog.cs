/*
 * Builds single-day replay timelines for MNQ minute bars. It loads every contract's bars once from
 * the data root and lists the trading dates whose bars belong to the front contract inside a
 * verified window. For a chosen date, it warms level history on up to 24 months of earlier days,
 * then replays only that day under risk control. A nested observer records a frame per closed bar
 * with levels and the open position. The timeline also gets an initial selection near the 09:30
 * New York open, plus notices.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;
using Microsoft.Extensions.Primitives;

namespace FuturesTester.Web;

public sealed record PositionView(TradeSide Side, int Quantity, int EntryPriceTicks, int StopPriceTicks, int? TargetPriceTicks);
public sealed record ReplayFrame(Bar Bar, LevelSnapshot Levels, PositionView? Position);

public sealed class ReplayCatalog
{
    /// <summary>
    /// Shared by Dates and Build, so bars are read from disk only on first use.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<ContractSymbol, Bar[]>> _bars;
    private readonly Lazy<IReadOnlyList<DateOnly>> _dates;
    private readonly SessionCalendar _calendar = new(null);
    private static readonly DateOnly FirstVerifiedDate = new(2019, 12, 1);
    private static readonly DateOnly LastVerifiedDate = SessionCalendar.LastCoveredDate;
    public ReplayCatalog(string dataRoot)
    {
        _bars = new(() => ContractBarSource.Load(new DataStore(dataRoot), "MNQ"));
        _dates = new(BuildDates);
    }
    public IReadOnlyList<DateOnly> Dates => _dates.Value;
    public ReplayTimeline Build(DateOnly date, DailyLossMode dailyLossMode = DailyLossMode.Strict)
    {
        // Reading Dates triggers the lazy bar load and date scan; only front-contract days in the
        // verified window pass.
        if (!Dates.Contains(date)) throw new ArgumentException($"No verified front-contract MNQ minutes for {date:yyyy-MM-dd}");
        // Starts at the first of the month 24 months back, e.g. 2022-05-17 gives 2020-05-01;
        // anything before FirstVerifiedDate is clamped to it.
        var first = new DateOnly(date.Year, date.Month, 1).AddMonths(-24);
        if (first < FirstVerifiedDate) first = FirstVerifiedDate;
        var warmupSeries = new ContinuousSeries("MNQ", first, date, _bars.Value, _calendar);
        // Single throws if the series holds no day, or more than one day, for the date.
        var target = warmupSeries.Days.Single(x => x.Date == date);
        var (levels, warmup) = LevelHistoryWarmup.Warm(warmupSeries.Days.Where(x => x.Date < date),
            _calendar);
        // The observer is given the target day's segment and adjustment so warmed levels stay on
        // that day's price basis.
        var capture = new CaptureObserver(levels, target.Segment, target.AccumulatedAdjustmentTicks);
        var strategy = new DiagnosticStrategy();
        var execution = new ExecutionEngine(Instrument.Mnq, 0.50m, 1, 1);
        var risk = new LucidFlex50kRisk();
        // Assigned before Run so each captured frame can read the live position and submitted
        // orders.
        capture.Execution = execution; capture.Strategy = strategy;
        var result = RiskControlledReplay.Run(new ContinuousSeries("MNQ", date, date, _bars.Value, _calendar),
            strategy, Instrument.Mnq, risk, execution, capture, dailyLossMode);
        // First frame opening on the target date at or after 09:30 New York time, or -1.
        var open = capture.Frames.FindIndex(x => { var t = TradingCalendar.ToNewYork(x.Bar.OpenTimeMs); return DateOnly.FromDateTime(t) == date && t.TimeOfDay >= new TimeSpan(9, 30, 0); });
        // Selects the bar before the open, e.g. open at index 5 gives 4. Without an open, it
        // selects ten bars before the last, e.g. 30 frames gives 19, floored at -1.
        var initialSelection = open >= 0 ? Math.Max(-1, open - 1) : Math.Max(-1, capture.Frames.Count - 11);
        var historyNotice = warmup is null ? null :
            $"История уровней до {warmup:yyyy-MM-dd} исключена из-за неполного дня или разрыва данных.";
        if (open < 0)
        {
            // Tells a calendar session that closed before 09:30 apart from data that simply stops
            // earlier.
            var reason = target.Session.CloseMs <= TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(9, 30)))
                ? "Сессия по календарю завершилась до 09:30 NY."
                : "Бара после 09:30 NY нет: показан конец доступной истории; причину остановки смотрите после последней свечи.";
            historyNotice = historyNotice is null ? reason : $"{historyNotice} {reason}";
        }
        return new(date, capture.Frames, result, strategy.Orders, initialSelection, historyNotice);
    }
    private IReadOnlyList<DateOnly> BuildDates()
    {
        var result = new SortedSet<DateOnly>();
        foreach (var (symbol, bars) in _bars.Value)
        foreach (var bar in bars)
        {
            // SortedSet drops the many duplicate minutes per date and keeps dates ascending.
            var date = TradingCalendar.TradingDate(bar.OpenTimeMs);
            if (date >= FirstVerifiedDate && date <= LastVerifiedDate &&
                ContractRollCalendar.Front("MNQ", date,
                    null) ==
                    symbol) result.Add(date);
        }
        return [.. result];
    }
    private sealed class CaptureObserver(
        LevelsService levels, int sourceSegment, long sourceAdjustment) : IClosedBarObserver
    {
        private LevelsService levels = levels;
        private int sourceSegment = sourceSegment;
        private long sourceAdjustment = sourceAdjustment; private readonly LevelOptions _options = new(3,
            3, 50, 30);
        public List<ReplayFrame> Frames { get; } = [];
        public ExecutionEngine? Execution
        { get; set; }
        public DiagnosticStrategy? Strategy
        { get; set; }
        public void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
        {
            // Ignores the per-bar segment and adjustment in favour of the target-day values fixed
            // at construction.
            levels.OnBarClosed(bar, session, sourceSegment, sourceAdjustment);
            var position = Execution?.Position;
            // Takes the latest order submitted at or before this bar's open, for its target price.
            var order = Strategy?.Orders.LastOrDefault(x => x.SubmittedAtMs <= bar.OpenTimeMs);
            PositionView? view = position is null ? null : new(position.Side, position.RemainingQuantity,
                position!.EntryPriceTicks, position.StopPriceTicks, order?.TargetPriceTicks);
            Frames.Add(new(bar, levels.Snapshot(_options), view));
        }
    }
}
/// <summary>
/// Prices are integer tick counts, like the other records here.
/// </summary>
public sealed record ChartBar(long TimeMs, int OpenTicks, int HighTicks, int LowTicks, int CloseTicks);
public sealed record DiagnosticOrder(long SubmittedAtMs, int StopPriceTicks, int TargetPriceTicks);
