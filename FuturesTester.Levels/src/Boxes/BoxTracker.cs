using System;
using System.Collections.Generic;
using System.IO;
using FuturesTester.Data.Storage;

namespace FuturesTester.Levels.Boxes;

/// <summary>
/// Incrementally detects boxes and traps for the bars it is fed, one at a
/// time and in order, from the first bar of the day.
///
/// A box opens at one bar and extends with each bar's open and close.
/// A run of bars that have closed outside it is buffered: back within the
/// box confirms a trap and the old box survives; still outside after <see
/// cref="BoxOptions.AcceptBars"/> bars confirms a shift and the old box dies.
/// </summary>
public sealed class BoxTracker
{
    private readonly List<Bar> _bars = [];
    private readonly List<double?> _atr = [];
    // Open boxes are mutated so an extension is O(1); confirmed traps are
    // immutable records.
    private readonly List<object> _items = [];
    // Bars of confirmed traps; they count as no touch of a box.
    private readonly HashSet<int> _inTrap = [];
    private BoxOptions _options;
    private double _atrSum;
    private double? _atrValue;
    private OpenBox? _box;
    private Run? _run;

    public BoxTracker(BoxOptions options) { _options = options; }

    /// <summary>Number of bars added so far; also their index.</summary>
    public int Count => _bars.Count;

    /// <summary>Feeds the next bar; bars must have increasing open times.</summary>
    public BoxState Add(Bar bar)
    {
        var i = _bars.Count;
        if (i > 0 && bar.OpenTimeMs <= _bars[^1].OpenTimeMs)
        {
            throw new InvalidDataException("Box bars must be strictly increasing");
        }
        _bars.Add(bar);
        AddAtr(i);

        var happened = BoxEvent.None;
        BoxRecord? trap = null;
        if (_box is null)
        {
            Open(i, i);
            happened = BoxEvent.BoxStarted;
        }
        else if (_run is { } run)
        {
            var box = _box;
            // A run ends as a trap when the close comes back past the box edge by Back times the
            // box height, e.g. Top 110, Bottom 100, Back 0.3 gives an up-run trap at a close of
            // 107 or lower.
            var backInside = run.Side == BoxSide.Up
                ? bar.Close <= box.Top - _options.Back * (box.Top - box.Bottom)
                : bar.Close >= box.Bottom + _options.Back * (box.Top - box.Bottom);
            if (backInside)
            {
                trap = TrapOf(run, i, live: false);
                _items.Add(trap);
                // Only the run's bars are marked, not the closing bar, which is taken into the box
                // below and can still count as a touch.
                for (var j = run.Start; j < i; ++j)
                {
                    _inTrap.Add(j);
                }
                _run = null;
                Take(i);
                happened = BoxEvent.TrapConfirmed;
            }
            else if (i - run.Start + 1 >= _options.AcceptBars)
            {
                box.Alive = false;
                box.Decided = i;
                // The new box is built from the run's bars only, so its range starts where the
                // breakout began.
                Open(run.Start, i);
                _run = null;
                happened = BoxEvent.NewBoxAccepted;
            }
        }
        else if (i - _box.Start + 1 > _options.AcceptBars
            && (bar.Close > _box.Top + TolAt(i) || bar.Close < _box.Bottom - TolAt(i)))
        {
            _run = new Run
            {
                Side = bar.Close > _box.Top ? BoxSide.Up : BoxSide.Down,
                Start = i,
            };
            happened = BoxEvent.RunStarted;
        }
        else
        {
            // Closes within one tolerance of the box stretch it instead of starting a run.
            Take(i);
        }
        return StateAt(i, happened, trap);
    }

    /// <summary>
    /// The day's boxes and traps, final for closed ones and where the bars
    /// stand now for the rest.
    /// </summary>
    public IReadOnlyList<BoxRecord> Snapshot()
    {
        var last = _bars.Count - 1;
        var records = new List<BoxRecord>(_items.Count + 1);
        foreach (var item in _items)
        {
            // While a run is pending, the current box is reported up to the last bar so its
            // touches include the run's bars.
            records.Add(item is OpenBox b ? BoxRecordOf(b, ReferenceEquals(b, _box) && _run is not null ? last : b.End) : (BoxRecord)item);
        }
        if (_run is { } run)
        {
            records.Add(TrapOf(run, last, live: true));
        }
        return records;
    }

    /// <summary>Shifts every level by a whole number of ticks, for new contracts.</summary>
    public void Shift(int ticks)
    {
        if (ticks == 0)
        {
            return;
        }
        for (var i = 0; i < _bars.Count; ++i)
        {
            // Bars move with the levels so touch counts and trap extremes stay consistent after a
            // contract change.
            _bars[i] = _bars[i] with
            {
                Open = _bars[i].Open + ticks,
                High = _bars[i].High + ticks,
                Low = _bars[i].Low + ticks,
                Close = _bars[i].Close + ticks,
            };
        }
        for (var i = 0; i < _items.Count; ++i)
        {
            if (_items[i] is OpenBox b)
            {
                b.Top += ticks;
                b.Bottom += ticks;
            }
            else
            {
                var r = (BoxRecord)_items[i];
                _items[i] = r with { Top = r.Top + ticks, Bottom = r.Bottom + ticks };
            }
        }
    }

    /// <summary>
    /// Re-takes every bar from start to end, so the box edges depend only on those bars' opens and
    /// closes.
    /// </summary>
    private void Open(int start, int end)
    {
        _box = new OpenBox { Start = start };
        for (var i = start; i <= end; ++i)
        {
            Take(i);
        }
        _items.Add(_box);
    }

    private void Take(int i)
    {
        var bar = _bars[i];
        // Edges use only bodies; wicks can stick out and are counted as touches instead.
        _box!.Top = Math.Max(_box.Top, Math.Max(bar.Open, bar.Close));
        _box.Bottom = Math.Min(_box.Bottom, Math.Min(bar.Open, bar.Close));
        _box.End = i;
    }

    private void AddAtr(int i)
    {
        var bar = _bars[i];
        // With no previous close, the true range reduces to High minus Low.
        var p = i > 0 ? _bars[i - 1].Close : bar.Close;  // Wilder TR of the first bar is its range
        var tr = Math.Max(bar.High, p) - Math.Min(bar.Low, p);
        var n = _options.AtrPeriod;
        // No ATR exists until AtrPeriod bars are in; the first value is a plain mean, then Wilder
        // smoothing, e.g. n 14, old 20, TR 34 gives 21.
        if (i < n)
        {
            _atrSum += tr;
            if (i == n - 1)
            {
                _atrValue = _atrSum / n;
            }
        }
        else
        {
            // Needs AtrPeriod of at least 1, otherwise the seed mean is never set.
            _atrValue = (_atrValue!.Value * (n - 1) + tr) / n;
        }
        _atr.Add(_atrValue);
    }

    /// <summary>
    /// Before the ATR exists, the bar's own range stands in for it.
    /// </summary>
    private double TolAt(int i) => _options.Tolerance * (_atr[i] ?? (_bars[i].High - _bars[i].Low));

    private BoxRecord TrapOf(Run run, int end, bool live)
    {
        var up = run.Side == BoxSide.Up;
        var extreme = up ? int.MinValue : int.MaxValue;
        for (var i = run.Start; i <= end; ++i)
        {
            extreme = up ? Math.Max(extreme, _bars[i].High) : Math.Min(extreme, _bars[i].Low);
        }
        return new BoxRecord(BoxKind.Trap, run.Side,
            run.Start, end, _bars[run.Start].OpenTimeMs, _bars[end].OpenTimeMs,
            up ? extreme : _box!.Bottom, up ? _box.Top : extreme, false, live, end, 0, 0);
    }

    private BoxRecord BoxRecordOf(OpenBox b, int end)
    {
        var (above, below) = Touches(b, end);
        return new BoxRecord(BoxKind.Box, BoxSide.None,
            b.Start, end, _bars[b.Start].OpenTimeMs, _bars[end].OpenTimeMs,
            b.Top, b.Bottom, b.Alive, false, b.Decided, above, below);
    }

    private (int Above, int Below) Touches(OpenBox b, int end)
    {
        int above = 0, below = 0, prevAbove = 0, prevBelow = 0;
        var last = Math.Min(end, _bars.Count - 1);
        // A touch counts once per streak: consecutive touching bars add one, and a trap bar breaks
        // the streak.
        for (var i = b.Start; i <= last; ++i)
        {
            if (_inTrap.Contains(i))
            {
                prevAbove = prevBelow = 0;
                continue;
            }
            var tol = TolAt(i);
            var touchesTop = _bars[i].High >= b.Top - tol;
            var touchesBottom = _bars[i].Low <= b.Bottom + tol;
            if (touchesTop && prevAbove == 0) { ++above; }
            if (touchesBottom && prevBelow == 0) { ++below; }
            prevAbove = touchesTop ? 1 : 0;
            prevBelow = touchesBottom ? 1 : 0;
        }
        return (above, below);
    }

    private BoxState StateAt(int i, BoxEvent happened, BoxRecord? trap)
    {
        var box = _box!;
        // With no run, touches stop at the box's last taken bar; during a run they run through the
        // latest bar.
        var (above, below) = Touches(box, _run is null ? box.End : i);
        int? runExtreme = null;
        if (_run is { } run)
        {
            runExtreme = run.Side == BoxSide.Up ? int.MinValue : int.MaxValue;
            for (var j = run.Start; j <= i; ++j)
            {
                runExtreme = run.Side == BoxSide.Up
                    ? Math.Max(runExtreme.Value, _bars[j].High)
                    : Math.Min(runExtreme.Value, _bars[j].Low);
            }
        }
        return new BoxState(
            i, _bars[i].OpenTimeMs, box.Start, _bars[box.Start].OpenTimeMs, box.Top, box.Bottom,
            i - box.Start + 1 <= _options.AcceptBars,
            _run?.Side ?? BoxSide.None, _run?.Start ?? -1,
            _run is null ? 0 : i - _run.Start + 1, runExtreme,
            above, below, happened, trap);
    }

    private sealed class OpenBox
    {
        /// <summary>
        /// Starting edges at the int extremes lets the first Take set both edges from that bar.
        /// </summary>
        public int Start, End, Top = int.MinValue, Bottom = int.MaxValue;
        public int? Decided;
        public bool Alive = true;
    }

    private sealed class Run
    {
        public BoxSide Side;
        public int Start;
    }
}
