/*
 * Merges closed minute bars into fixed-length bars aligned to each session's open and feeds every
 * completed bar to a BoxTracker, keeping the bars and the tracker's returned states side by side.
 * OnBarClosed grows a pending bar and completes it through Close. A new segment resets all state,
 * while a new accumulated adjustment moves stored prices through ShiftAll.
 */
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Levels.Boxes;

public sealed class BoxObserver : IClosedBarObserver
{
    private BoxOptions _options;
    private readonly long _span;
    private readonly List<Bar> _bars = [];
    private readonly List<BoxState> _states = [];
    private (DateOnly Date, long Start)? _key;
    private Bar? _pending;
    private long _pendingVolume;
    private int? _segment;
    private long _adjustment;
    private long? _lastMinuteMs;

    /// <summary>
    /// _span is the bar length in milliseconds, and the checked multiplication throws rather than
    /// wraps for an oversized timeframe.
    /// </summary>
    public BoxObserver(int timeframeMinutes, BoxOptions options) { _options = options; _span = checked(timeframeMinutes * SessionCalendar.MinuteMs); Tracker = new(_options); }
    public BoxTracker Tracker { get; private set; }
    public IReadOnlyList<Bar> Bars => _bars;
    public IReadOnlyList<BoxState> States => _states;
    public BoxState? Current => _states.Count > 0 ? _states[^1] : null;

    public void OnBarClosed(Bar bar, TradingSession session, int segment, long accumulatedAdjustmentTicks)
    {
        if (_lastMinuteMs is { } last && bar.OpenTimeMs <= last) throw new InvalidDataException("Box minutes must be strictly increasing");
        _lastMinuteMs = bar.OpenTimeMs;
        if (_segment is { } current && current != segment)
        {
            Tracker = new(_options);
            // After a contract roll the earlier boxes and tracker state are discarded; a partly
            // built bar is dropped without being closed.
            _bars.Clear(); _states.Clear(); _pending = null; _key = null;
        }
        else if (_segment is not null && accumulatedAdjustmentTicks != _adjustment) ShiftAll(checked((int)(accumulatedAdjustmentTicks - _adjustment)));
        _segment = segment; _adjustment = accumulatedAdjustmentTicks;
        // The bucket start is floored to a multiple of the span from the session open, so with a
        // 5-minute span a minute opening 7 minutes in lands in the bucket starting at minute 5.
        var key = (session.Date, session.OpenMs + (bar.OpenTimeMs - session.OpenMs) / _span * _span);
        // A minute from another bucket or date first completes the leftover pending bar, which
        // happens when that bucket's last minute never arrived.
        if (_key is { } oldKey && oldKey != key) Close();
        if (_pending is { } pending)
        {
            _pending = pending with { High = Math.Max(pending.High, bar.High), Low = Math.Min(pending.Low, bar.Low), Close = bar.Close };
            _pendingVolume += bar.Volume;
        }
        else { _pending = bar with { OpenTimeMs = key.Item2 }; _pendingVolume = bar.Volume; _key = key; }
        // The bar closes on its final minute, or on the session close when the session ends before
        // the span does, instead of waiting for the next bar.
        if (bar.OpenTimeMs + SessionCalendar.MinuteMs >= Math.Min(key.Item2 + _span, session.CloseMs)) Close();
    }

    private void Close()
    {
        if (_pending is not { } source) return;
        // Volume is summed in a long and narrowed with checked, so a total beyond int range
        // throws.
        var completed = source with { Volume = checked((int)_pendingVolume) };
        _pending = null; _key = null; _bars.Add(completed); _states.Add(Tracker.Add(completed));
    }

    private void ShiftAll(int ticks)
    {
        Tracker.Shift(ticks);
        for (int i = 0; i < _bars.Count; i++) _bars[i] = Move(_bars[i], ticks);
        if (_pending is { } pending) _pending = Move(pending, ticks);
    }
    private static Bar Move(Bar b, int ticks) => b with { Open = b.Open + ticks, High = b.High + ticks, Low = b.Low + ticks, Close = b.Close + ticks };
}
