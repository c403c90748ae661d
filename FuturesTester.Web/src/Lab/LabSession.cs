using System.Globalization;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;
using FuturesTester.Statistics;

namespace FuturesTester.Web.Lab;

/// <summary>
/// One Lab session: an instrument's minute tape, a cursor on it (the last closed minute the trader
/// sees) and the account traded at that cursor. Prices go out in the cursor contract's units, so a
/// chart, a level and an order ticket agree. Every call locks the session, as the catalog's save does.
/// </summary>
public sealed class LabSession
{
    private readonly MinuteTape _tape;
    private readonly Instrument _instrument;
    private readonly ContinuousSeries _series;
    private readonly SessionCalendar _calendar;
    private readonly BigTradeDays _bigTrades;
    private readonly LabAccount _account;
    private readonly MarketFeatures _features;
    private int _cursor;
    private long _lastAdjustment;

    public LabSession(MinuteTape tape, Instrument instrument, ContinuousSeries series, SessionCalendar calendar, int start,
        BigTradeDays bigTrades, IReadOnlyList<StrategyDefinition>? strategies, Func<LabCoinAccount, LabCoinMoney>? coinMoney)
    {
        _tape = tape;
        _instrument = instrument;
        _series = series;
        _calendar = calendar;
        _bigTrades = bigTrades;
        _features = new MarketFeatures(tape, bigTrades);
        // Without strategies there is no robot factory, and the account refuses a robot.
        _account = new LabAccount(tape, instrument, strategies is null ? null : (name, _, index) => Robot(strategies, name, index), coinMoney);
        _cursor = Math.Clamp(start, 0, Math.Max(0, tape.Count - 1));
        _lastAdjustment = tape.Count > 0 ? tape.Adjustment(_cursor) : 0;
    }

    /// <summary>The instrument root, or the coin's symbol.</summary>
    public string Root => _series.Root;

    /// <summary>The default first minute of a trading date: 09:30 New York.</summary>
    public static long DefaultStartMs(DateOnly date) => TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(9, 30)));

    /// <summary>The last period whose first minute is at or before index; −1 when none is.</summary>
    public static int LastPeriodStartingAtOrBefore(IReadOnlyList<TapePeriod> periods, int index)
    {
        int lo = 0, hi = periods.Count - 1, at = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >> 1;
            if (periods[mid].StartIndex <= index) { at = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return at;
    }

    public LabCursor Cursor()
    {
        lock (this)
        {
            var day = _tape.DayAt(_cursor);
            return new LabCursor(_tape.TimeAt(_cursor), day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), day.Contract.ToString(),
                _tape.Adjustment(_cursor), _tape.Segment(_cursor), _cursor == 0, _cursor == _tape.Count - 1,
                _tape.Adjustment(_cursor) != _lastAdjustment);
        }
    }

    /// <summary>
    /// Moves the cursor by minutes; forward it stops at the end of the until date. Going back past
    /// journal actions needs leave (allowUndo), which drops them.
    /// </summary>
    public LabCursor Move(int minutes, bool allowUndo, DateOnly? until)
    {
        lock (this)
        {
            var target = (int)Math.Clamp((long)_cursor + minutes, 0, _tape.Count - 1);
            if (until is { } last && minutes > 0)
                target = Math.Min(target, Math.Max(_cursor, _tape.LastIndexOfDate(last)));
            return MoveTo(target, allowUndo);
        }
    }

    /// <summary>Sends the cursor to the last minute at or before ms, with the same undo rule as Move.</summary>
    public LabCursor GoTo(long ms, bool allowUndo)
    {
        lock (this)
            return MoveTo(Math.Clamp(_tape.LastAtOrBefore(ms), 0, _tape.Count - 1), allowUndo);
    }

    private LabCursor MoveTo(int target, bool allowUndo)
    {
        var dropped = _account.ActionsAfter(target);
        if (dropped > 0)
        {
            if (!allowUndo)
                throw new LabUndoRequiredException(dropped, _tape.TimeAt(target),
                    $"Шаг назад отменит действия счёта после {Stamp(_tape.TimeAt(target))} NY: {dropped}. Подтвердите отмену.");
            _account.DropActionsAfter(target);
        }
        _lastAdjustment = _tape.Adjustment(_cursor);
        _cursor = target;
        return Cursor();
    }

    private static string Stamp(long ms) => TradingCalendar.ToNewYork(ms).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    public LabSnapshot Snapshot()
    {
        lock (this)
        {
            var (actions, startStrict) = _account.Journal();
            return new LabSnapshot(LabSnapshot.CurrentVersion, Root, _tape.TimeAt(_cursor), startStrict,
                actions.Select(a => new LabSavedAction(_tape.TimeAt(a.Index), a)).ToArray(),
                LabSavedRules.Of(_account.Profile), _tape.Coin ? _account.CoinAccount : null);
        }
    }

    /// <summary>
    /// Puts back a saved session: minutes are found again by their time, so a rebuilt tape still
    /// fits. A snapshot of another root, or of times before the tape, is an ArgumentException.
    /// </summary>
    public void Restore(LabSnapshot snapshot)
    {
        lock (this)
        {
            if (snapshot.Root != Root)
                throw new ArgumentException($"Снимок сессии {snapshot.Root}, а лента {Root}");
            int IndexOf(long ms) => _tape.LastAtOrBefore(ms) is var i and >= 0
                ? i
                : throw new ArgumentException($"Минутки {Stamp(ms)} NY на ленте {Root} нет");
            var cursor = IndexOf(snapshot.CursorMs);
            var actions = snapshot.Actions.Select(a => a.Action with { Index = IndexOf(a.Ms) }).ToArray();
            _account.Restore(actions, snapshot.StartStrict, snapshot.Profile?.ToProfile(), snapshot.Coin);
            _cursor = cursor;
            _lastAdjustment = _tape.Adjustment(cursor);
        }
    }

    /// <summary>Runs a gesture on the account at the cursor and shows the account after it.</summary>
    public LabAccountView Trade(Action<LabAccount, int> action, LabTimeframe tf)
    {
        lock (this)
        {
            action(_account, _cursor);
            return Account(tf);
        }
    }

    public LabAccountView Account(LabTimeframe tf)
    {
        lock (this)
        {
            _account.AdvanceTo(_cursor);
            var engine = _account.Engine;
            var profile = _account.Profile;
            var bar = _tape.RawBar(_cursor);
            var position = engine.Position;
            var openPnl = position is null ? 0m
                : ((long)bar.Close - position.EntryPriceTicks) * (int)position.Side * position.RemainingQuantity * _instrument.TickValue;
            var balance = profile.InitialBalance + engine.RealizedDollars;
            var equity = balance + openPnl;
            var dayLocked = _account.Day is { } today && _account.Locks.Any(l => l.Date == today);
            var status = _account.Halt is not null ? "halted"
                : _account.BreachedAt is not null ? "breached"
                : _account.PassedOn is not null ? "passed"
                : dayLocked ? "locked"
                : "active";

            LabPosition? open = null;
            if (position is not null)
            {
                // A bracket moved or an exit asked for at this minute works from the next one.
                var bracket = _account.Actions.LastOrDefault(a => a.Index == _cursor && a.Kind == LabActionKind.Bracket);
                open = new LabPosition(Side(position.Side), position.RemainingQuantity, Price(position.EntryPriceTicks), Price(position.StopPriceTicks),
                    position.WorkingTargets.Count > 0 ? Price(position.WorkingTargets[0].PriceTicks) : null, openPnl,
                    bracket?.StopTicks is { } s ? Price(s) : null, bracket?.TargetTicks is { } t ? Price(t) : null,
                    _account.HasAction(LabActionKind.Exit, _cursor, _cursor));
            }

            LabPending? pending = null;
            if (engine.HasPendingEntry && _account.PendingOrder() is { } order)
            {
                var move = engine.PendingEntryMove;
                pending = new LabPending(Side(order.Side), order.Kind.ToString().ToLowerInvariant(), order.Quantity,
                    order.EntryPriceTicks is { } p ? Price(p) : null, Price(order.StopPriceTicks),
                    order.Targets.Count > 0 ? Price(order.Targets[0].PriceTicks) : null,
                    move?.Item1 is { } np ? Price(np) : null, move?.Item2 is { } ns ? Price(ns) : null, move?.Item3 is { } nt ? Price(nt) : null,
                    order.LegsFromFill, engine.PendingEntryQuantity is { } q && q != order.Quantity ? q : null,
                    true, _account.PendingNote().Note, _account.PendingVoiceKey());
            }

            var trades = _account.Trades().Select(t =>
            {
                var (hand, seen, note) = _account.NoteOf(t);
                return new LabTradeView(t.Number, t.TradingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Side(t.Side), t.Quantity,
                    t.EntryTimeMs, Price(t.EntryPriceTicks), Price(t.InitialStopPriceTicks), t.ExitTimeMs, t.IsComplete ? t.LastExitReason?.ToString() : null,
                    t.NetDollars, t.RMultiple, t.IsResearch, !t.IsComplete, hand, seen, note, _account.VoiceKeyOf(t));
            }).ToArray();

            var periods = _tape.Periods(tf);
            var markers = engine.Fills.Select(f =>
            {
                // The marker sits on the candle that holds the fill, at the fill's price drawn in the
                // cursor contract's units.
                var index = _tape.LastAtOrBefore(f.BarOpenMs);
                var candle = periods[LastPeriodStartingAtOrBefore(periods, index)].TimeMs;
                var entry = f.Reason == FillReason.Entry;
                var text = (entry ? (f.EntryKind ?? EntryKind.Market).ToString() : f.Reason.ToString()) + " " + f.Quantity.ToString(CultureInfo.InvariantCulture);
                return new LabMarker(candle, f.BarOpenMs, Chart(f.PriceTicks, index), Side(f.Side), entry, text);
            }).ToArray();

            return new LabAccountView(
                _account.Started, status, _account.Halt ?? "", _account.Strict,
                balance, openPnl, equity, equity - (profile.InitialBalance + _account.DayOpenRealized),
                profile.DailyLossLimit, dayLocked, profile.MaxLossAmount is null ? null : _account.Risk.MaxLossFloor,
                balance - profile.InitialBalance, profile.ProfitTarget, _account.Risk.BestDayProfit, profile.ConsistencyShare,
                _account.PassedOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", _account.ClosedDays.Count,
                open, pending, trades, markers, _account.CannotTrade(_cursor),
                _instrument.TickValue, engine.CommissionPerSide, engine.StopSlippageTicks, _account.MaxQuantity, _account.Actions.Count,
                _account.RobotName, _account.RobotError, LabAccountRules.Of(profile),
                _tape.Coin ? CoinView(engine, balance, position, bar.Close) : null);
        }
    }

    private LabCoinView CoinView(ExecutionEngine engine, decimal balance, OpenPosition? position, int last)
    {
        var coin = _account.CoinAccount;
        var settings = _account.CoinSettings;
        var limits = settings?.LimitsAt?.Invoke(_tape.TimeAt(_cursor));
        // A position's margin is its notional at the last price over the leverage.
        var margin = position is null ? 0m
            : (decimal)position.RemainingQuantity * last * _instrument.TickValue / coin.Leverage;
        var (refusals, refusal) = _account.RobotRefusals;
        var symbol = Root;
        return new LabCoinView(coin.Deposit, coin.Leverage, coin.SlippageRate * 100m,
            (settings?.Fees?.Maker ?? 0m) * 100m, (settings?.Fees?.Taker ?? 0m) * 100m,
            balance - margin, margin, null,
            engine.Fundings is null ? 0m : engine.FundingByEntry.Values.Sum(),
            engine.Fills.Sum(f => f.CommissionDollars), null,
            (double)_instrument.TickSize, symbol.EndsWith("USDT", StringComparison.Ordinal) ? symbol[..^4] : symbol,
            (double)_instrument.PointValue, limits?.MinQty ?? 1, limits?.QtyStep ?? 1, limits?.MinNotional,
            settings is null ? _account.CoinError ?? "Деньги монеты не загрузились" : null,
            engine.Fills.Count(f => f.Reason == FillReason.Liquidation), null,
            _account.CoinFundingGaps.Count > 0 ? _account.CoinFundingGaps : null,
            refusals, refusal, _account.RobotWaits);
    }

    /// <summary>
    /// Candles of tf up to the cursor, newest last: count of them, or those before `before`. The
    /// candle holding the cursor is cut at the cursor. Indicators, big trades and volume profiles
    /// come along for the same candles.
    /// </summary>
    public LabBars Bars(LabTimeframe tf, int count, long? before, LabIndicators? indicators, BigTradeSettings? bigTrades, IReadOnlyList<ProfileKind> profiles)
    {
        lock (this)
        {
            var periods = _tape.Periods(tf);
            var last = LastPeriodStartingAtOrBefore(periods, _cursor);
            if (before is { } b)
                while (last >= 0 && periods[last].TimeMs >= b) last--;
            var first = Math.Max(0, last - Math.Max(count, 1) + 1);
            var shown = new List<TapePeriod>();
            for (var k = first; k <= last; k++)
                shown.Add(periods[k].EndIndex > _cursor
                    ? periods[k] with { EndIndex = _cursor, Bar = _tape.Aggregate(periods[k].StartIndex, _cursor, periods[k].TimeMs) }
                    : periods[k]);
            var forming = last >= 0 && periods[last].EndIndex > _cursor;
            var adjustment = _tape.Adjustment(_cursor);
            var bars = shown.Select(p => new LabBar(p.TimeMs, Base(p.Bar.Open, adjustment), Base(p.Bar.High, adjustment),
                Base(p.Bar.Low, adjustment), Base(p.Bar.Close, adjustment), p.Bar.Volume)).ToArray();

            var series = new List<LabSeries>();
            if (indicators?.Median is { } median)
            {
                var lines = _tape.Indicators.Median(median);
                string[] names = ["median-day", "median-week", "median-month"];
                for (var r = 0; r < 3; r++)
                    series.Add(Line(names[r], lines[r], shown, v => v / 2, adjustment));
            }
            if (indicators?.Vwap is { } anchor)
                series.Add(Line("vwap", _tape.Indicators.Vwap(anchor), shown, v => v, adjustment));
            if (indicators?.Bollinger is { } bollinger)
                series.AddRange(Bollinger(periods, first, last, shown, bollinger, adjustment));
            if (indicators?.Atr is { } atr)
                series.Add(Atr(periods, first, last, shown, atr));

            IReadOnlyList<LabBigTrade>? prints = null;
            long? printsFrom = null;
            string? note = null;
            LabBigTradeThresholds? thresholds = null;
            if (bigTrades is not null && shown.Count > 0)
                (prints, printsFrom, note, thresholds) = BigTrades(periods, shown[0].StartIndex, bigTrades, adjustment);

            var built = new List<LabProfile>();
            if (shown.Count > 0)
                foreach (var kind in profiles)
                    built.AddRange(Profiles(kind, shown[0].StartIndex, adjustment));

            return new LabBars(tf.ToString(), bars, forming, first > 0, _tape.TimeAt(_cursor), _tape.TimeAt(_tape.SegmentStart(_cursor)),
                _tape.DayAt(_cursor).Contract.ToString(), series, prints, printsFrom, note, thresholds, built.OrderBy(p => p.StartMs).ToArray());
        }
    }

    /// <summary>A step line read at each candle's last minute; a break where a new step starts inside the candle.</summary>
    private LabSeries Line(string name, IndicatorLine line, IReadOnlyList<TapePeriod> shown, Func<double, double> scale, long adjustment)
    {
        var values = new double?[shown.Count];
        var breaks = new bool[shown.Count];
        for (var k = 0; k < shown.Count; k++)
        {
            var v = line.Values[shown[k].EndIndex];
            values[k] = double.IsNaN(v) ? null : (scale(v) + adjustment) * (double)_instrument.TickSize;
            breaks[k] = k > 0 && line.BreakBetween(shown[k - 1].EndIndex, shown[k].EndIndex);
        }
        return new LabSeries(name, values, breaks);
    }

    /// <summary>Bollinger bands on candle closes: the mean of Period closes ± Deviations population deviations.</summary>
    private IEnumerable<LabSeries> Bollinger(IReadOnlyList<TapePeriod> periods, int first, int last, IReadOnlyList<TapePeriod> shown, BollingerSpec spec, long adjustment)
    {
        var mid = new double?[shown.Count];
        var upper = new double?[shown.Count];
        var lower = new double?[shown.Count];
        for (var k = first; k <= last; k++)
        {
            if (k - spec.Period + 1 < 0)
                continue;
            var closes = Enumerable.Range(k - spec.Period + 1, spec.Period).Select(j => (double)(j == last ? shown[^1] : periods[j]).Bar.Close).ToArray();
            var mean = closes.Average();
            var deviation = Math.Sqrt(closes.Sum(c => (c - mean) * (c - mean)) / spec.Period);
            var tick = (double)_instrument.TickSize;
            mid[k - first] = (mean + adjustment) * tick;
            upper[k - first] = (mean + spec.Deviations * deviation + adjustment) * tick;
            lower[k - first] = (mean - spec.Deviations * deviation + adjustment) * tick;
        }
        var none = new bool[shown.Count];
        return [new("bb-mid", mid, none), new("bb-upper", upper, none), new("bb-lower", lower, none)];
    }

    /// <summary>
    /// ATR by Wilder's smoothing in price units: the first Period candles a plain mean of the true
    /// range, then (ATR·(n−1) + TR)/n; warmed on up to ten periods of earlier candles.
    /// </summary>
    private LabSeries Atr(IReadOnlyList<TapePeriod> periods, int first, int last, IReadOnlyList<TapePeriod> shown, int period)
    {
        var values = new double?[shown.Count];
        var from = Math.Max(0, first - 10 * period);
        double atr = 0;
        for (var k = from; k <= last; k++)
        {
            var bar = (k == last && shown.Count > 0 ? shown[^1] : periods[k]).Bar;
            var range = k == from ? bar.High - bar.Low
                : Math.Max(bar.High - bar.Low, Math.Max(Math.Abs(bar.High - periods[k - 1].Bar.Close), Math.Abs(bar.Low - periods[k - 1].Bar.Close)));
            var n = k - from + 1;
            atr = n <= period ? atr + (range - atr) / n : (atr * (period - 1) + range) / period;
            if (k >= first && n >= period)
                values[k - first] = atr * (double)_instrument.TickSize;
        }
        return new LabSeries("atr", values, new bool[shown.Count]);
    }

    /// <summary>
    /// Big prints from the first shown minute to the end of the cursor minute, above each session's
    /// threshold; with AutoPercent a session's threshold is the volume at that share of the largest
    /// prints of the last AutoDays days.
    /// </summary>
    private (IReadOnlyList<LabBigTrade>, long?, string?, LabBigTradeThresholds) BigTrades(IReadOnlyList<TapePeriod> periods, int start, BigTradeSettings settings, long adjustment)
    {
        var fromMs = _tape.TimeAt(start);
        var toMs = _tape.TimeAt(_cursor) + SessionCalendar.MinuteMs;
        var thresholds = new Dictionary<TradeSession, int>
        {
            [TradeSession.Asia] = settings.Asia,
            [TradeSession.Europe] = settings.Europe,
            [TradeSession.Us] = settings.Us,
        };
        var cursorDay = _tape.DayIndexAt(_cursor);
        if (settings.AutoPercent is { } percent)
        {
            var sample = new Dictionary<TradeSession, List<int>> { [TradeSession.Asia] = [], [TradeSession.Europe] = [], [TradeSession.Us] = [] };
            for (var d = Math.Max(0, cursorDay - BigTradeSettings.AutoDays + 1); d <= cursorDay; d++)
            {
                var day = _tape.Days[d];
                var bounds = settings.Bounds(day.Date);
                foreach (var p in _bigTrades.Day(day.Contract, day.Date) ?? [])
                    if (p.TimeMs < toMs)
                        sample[BigTradeSettings.SessionOf(p.TimeMs, bounds)].Add(p.Volume);
            }
            foreach (var (session, volumes) in sample)
                if (BigTradeSettings.AutoThreshold(volumes, percent) is { } auto)
                    thresholds[session] = auto;
        }
        var prints = new List<LabBigTrade>();
        var contracts = new List<string>();
        for (var d = _tape.DayIndexAt(start); d <= cursorDay; d++)
        {
            var day = _tape.Days[d];
            var bounds = settings.Bounds(day.Date);
            if (_bigTrades.Day(day.Contract, day.Date) is not { } found)
                continue;
            if (!contracts.Contains(day.Contract.ToString()))
                contracts.Add(day.Contract.ToString());
            foreach (var p in found)
            {
                var session = BigTradeSettings.SessionOf(p.TimeMs, bounds);
                if (p.TimeMs < fromMs || p.TimeMs >= toMs || p.Volume < thresholds[session])
                    continue;
                var index = _tape.LastAtOrBefore(p.TimeMs);
                var candle = periods[LastPeriodStartingAtOrBefore(periods, index)].TimeMs;
                var price = (p.PriceTicks - _tape.Adjustment(index) + adjustment) * (double)_instrument.TickSize;
                prints.Add(new LabBigTrade(candle, p.TimeMs, price, p.Volume, p.Side.ToString().ToLowerInvariant(),
                    session.ToString().ToLowerInvariant(), _tape.Coin ? p.Qty : null));
            }
        }
        var note = contracts.Count > 0
            ? string.Join(", ", contracts) + " @" + DateTimeOffset.FromUnixTimeMilliseconds(fromMs).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            : null;
        return (prints, fromMs, note, new LabBigTradeThresholds(thresholds[TradeSession.Asia], thresholds[TradeSession.Europe], thresholds[TradeSession.Us],
            settings.AutoPercent is null ? 0 : BigTradeSettings.AutoDays));
    }

    /// <summary>The kind's volume profiles that reach into the shown minutes, the one holding the cursor cut there.</summary>
    private IEnumerable<LabProfile> Profiles(ProfileKind kind, int start, long adjustment)
    {
        var tf = kind switch { ProfileKind.Month => LabTimeframe.MN, ProfileKind.Week => LabTimeframe.W1, ProfileKind.Day => LabTimeframe.D1, _ => LabTimeframe.H1 };
        var periods = _tape.Periods(tf);
        var tick = (double)_instrument.TickSize;
        for (var k = Math.Max(0, LastPeriodStartingAtOrBefore(periods, start)); k < periods.Count && periods[k].StartIndex <= _cursor; k++)
        {
            var last = Math.Min(periods[k].EndIndex, _cursor);
            var finished = periods[k].EndIndex <= _cursor;
            var p = _tape.Profiles.Build(kind, periods[k].StartIndex, last, finished);
            var from = p.FromTicks + adjustment;
            yield return new LabProfile(kind.ToString().ToLowerInvariant(), periods[k].TimeMs, _tape.TimeAt(last) + SessionCalendar.MinuteMs, !finished,
                from * tick, p.BinTicks * tick, p.Volumes,
                (from + (p.PocRow + 0.5) * p.BinTicks) * tick, (from + (p.VahRow + 1) * p.BinTicks) * tick, (from + p.ValRow * (double)p.BinTicks) * tick,
                last - periods[k].StartIndex + 1);
        }
    }

    /// <summary>The price levels as they stood at the cursor.</summary>
    public LabLevels Levels(int bodies, int wicks, int? merge)
    {
        lock (this)
        {
            var snapshot = LevelsAt(_cursor).Snapshot(new LevelOptions(bodies, wicks, 50, 30, merge));
            var end = _tape.TimeAt(_cursor) + SessionCalendar.MinuteMs;
            var endDate = _tape.DayAt(_cursor).Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var levels = snapshot.Levels.Select(l => new LabLevel(l.Period.ToString().ToLowerInvariant(), l.Kind.ToString().ToLowerInvariant(),
                l.PriceTicks, _instrument.FromTicks(l.PriceTicks), l.BreakStatus.ToString(), l.IsProvisional, l.ExcludeFromTrading,
                _calendar.Get(l.CandleDate)?.OpenMs ?? new DateTimeOffset(l.CandleDate.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds(),
                l.CandleDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), l.BodyBreakthroughs, l.WickTouches, end, endDate)).ToArray();
            var warning = !snapshot.IsReadyForTrading
                ? $"Уровни не готовы: закрытых дней {snapshot.CompletedDailyCandles} из 30"
                : !snapshot.IsHistoryComplete ? "История уровней неполная: меньше 252 дней, 104 недель или 24 месяцев" : "";
            return new LabLevels(_tape.TimeAt(_cursor), levels, snapshot.IsReadyForTrading, snapshot.IsHistoryComplete,
                snapshot.DailyHistory, snapshot.WeeklyHistory, snapshot.MonthlyHistory, warning);
        }
    }

    /// <summary>
    /// Levels fed with up to 24 months of days before the day of index, then with that day's
    /// minutes through index.
    /// </summary>
    private LevelsService LevelsAt(int index)
    {
        var day = _tape.DayAt(index);
        var warmFrom = new DateOnly(day.Date.Year, day.Date.Month, 1).AddMonths(-24);
        var (levels, _) = LevelHistoryWarmup.Warm(_series.Days.Where(d => d.Date >= warmFrom && d.Date < day.Date), _calendar);
        var until = _tape.TimeAt(index);
        foreach (var bar in day.Bars)
            if (bar.OpenTimeMs <= until)
                levels.AddClosedBar(bar, day.Session, day.Segment, day.AccumulatedAdjustmentTicks);
        return levels;
    }

    /// <summary>The market at the minute each hand trade's order was placed on.</summary>
    public IReadOnlyList<LabTradeContext> TradeContexts()
    {
        lock (this)
            return HandTrades().Select(t => new LabTradeContext(t.Number, t.SignalIndex,
                _features.At(t.SignalIndex, LevelsAt(t.SignalIndex).Snapshot(MarketFeatures.Levels)))).ToArray();
    }

    public IReadOnlyList<LabHandOrder> HandOrders()
    {
        lock (this)
            return _account.HandOrders(_cursor);
    }

    /// <summary>
    /// The trader's own trades up to the cursor: the plan as placed and as it stood at the fill, how
    /// the trade ended and how long it was held.
    /// </summary>
    public IReadOnlyList<LabHandTrade> HandTrades()
    {
        lock (this)
        {
            _account.AdvanceTo(_cursor);
            var list = new List<LabHandTrade>();
            foreach (var trade in _account.Trades())
            {
                var (hand, _, note) = _account.NoteOf(trade);
                if (!hand)
                    continue;
                var plans = _account.DecisionsOf(trade);
                var placed = plans[0];
                var atFill = plans[^1];
                var index = _tape.LastAtOrBefore(trade.SubmittedAtMs);
                var fill = _tape.LastAtOrBefore(trade.EntryTimeMs);
                var exit = trade.ExitTimeMs is { } exitMs ? _tape.LastAtOrBefore(exitMs) : _cursor;
                list.Add(new LabHandTrade(trade.Number, index, (int)trade.Side, trade.TradingDate,
                    placed.PriceTicks ?? _tape.RawBar(index).Close, placed.StopTicks, placed.TargetTicks,
                    trade.IsComplete, trade.RMultiple is { } r ? (double)r : null, note,
                    fill, placed.Kind.ToString().ToLowerInvariant(), trade.IsComplete ? ExitOf(trade, fill, exit) : null,
                    _account.HasAction(LabActionKind.BreakEven, fill, exit),
                    trade.ExitTimeMs is { } end ? (int)((end - trade.EntryTimeMs) / SessionCalendar.MinuteMs) : null,
                    index, trade.EntryPriceTicks, atFill.StopTicks, atFill.TargetTicks));
            }
            return list;
        }
    }

    /// <summary>How a trade ended: target, stop, daily_loss, liquidation, or a market exit — manual when the trader asked for it, else the cutoff.</summary>
    private string? ExitOf(TradeRecord trade, int fill, int exit) => trade.LastExitReason switch
    {
        FillReason.Target => "target",
        FillReason.Stop => "stop",
        FillReason.DailyLossFloor => "daily_loss",
        FillReason.Liquidation => "liquidation",
        FillReason.MarketExit => _account.HasAction(LabActionKind.Exit, fill, exit) ? "manual" : "cutoff",
        _ => null,
    };

    /// <summary>ATR(14) of M5 candles at a tape minute, in ticks.</summary>
    public double? AtrM5At(int index) => _features.AtrM5Exact(index);

    /// <summary>
    /// The robot a strategy definition makes at minute index: its levels warmed on the days before,
    /// and the strategy fed the same closed bars through the levels observer.
    /// </summary>
    private LabRobotParts Robot(IReadOnlyList<StrategyDefinition> strategies, string name, int index)
    {
        var definition = strategies.FirstOrDefault(s => s.Name == name)
            ?? throw new LabTradingException($"Стратегии «{name}» нет");
        var day = _tape.DayAt(index);
        var warmFrom = new DateOnly(day.Date.Year, day.Date.Month, 1).AddMonths(-24);
        var (levels, reset) = LevelHistoryWarmup.Warm(_series.Days.Where(d => d.Date >= warmFrom && d.Date < day.Date), _calendar);
        var strategy = definition.Factory(new SegmentContext(0, day.Date, levels, reset));
        return new LabRobotParts(strategy, ClosedBarObservers.For(levels, strategy)!);
    }

    private static string Side(TradeSide side) => side == TradeSide.Long ? "long" : "short";

    /// <summary>A price in ticks of the contract traded at the cursor.</summary>
    private double Price(int ticks) => _instrument.FromTicks(ticks);

    /// <summary>A raw price of minute index, drawn in the cursor contract's units.</summary>
    private double Chart(int ticks, int index) => (ticks - _tape.Adjustment(index) + _tape.Adjustment(_cursor)) * (double)_instrument.TickSize;

    /// <summary>A tape price (adjusted ticks) in the cursor contract's units.</summary>
    private double Base(int ticks, long adjustment) => (ticks + adjustment) * (double)_instrument.TickSize;
}
