/*
 * Replays a minute tape once, bar by bar, feeding each bar to a levels service and to one box
 * observer per timeframe. When an observer confirms a trap on a requested timeframe, Row builds a
 * TrapRow from the observer's bars, the ATR cache that ExtendAtr keeps aligned with those bars,
 * the levels snapshot, the indicator lines, the day's volume profile and a simulated trade. The
 * per-timeframe trap history dictionary is shared state: Row reads it before Run records the new
 * trap. MarkParts and Csv work on the finished row list.
 */
using System.Text;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;
using FuturesTester.Levels;
using FuturesTester.Levels.Boxes;
using FuturesTester.Statistics;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>
/// Composite-box trap quality over a long tape.
/// One pass over the tape feeds every timeframe's box observer and the levels service; each closed
/// trap of a requested timeframe becomes a row that reads only what was already known at its own
/// minute, then all rows are sorted by time.
/// </summary>
public static class TrapResearch
{
    /// <summary>
    /// Every closed trap of every requested timeframe at or below <paramref name="through"/>.
    /// ATR is a fourteen-bar average true range over that timeframe's closed bars.
    /// Rows are sorted by time then timeframe, in one pass over the whole tape.
    /// </summary>
    public static List<TrapRow> Run(
        MinuteTape tape, ContinuousSeries series, Data.Instruments.Instrument instrument,
        Engine.Sessions.SessionCalendar calendar, IReadOnlyList<int> timeframes,
        decimal commissionPerSide = 0.50m, DateOnly? through = null)
    {
        // Timeframes are sorted ascending; a duplicate timeframe makes ToDictionary throw an
        // ArgumentException.
        var ascending = timeframes.OrderBy(tf => tf).ToArray();
        // One observer per requested timeframe; only these produce rows.
        var observers = ascending.ToDictionary(tf => tf, tf => new BoxObserver(tf, BoxOptions.Frozen));
        // 15- and 60-minute observers always run, for the higher-timeframe context.
        var context = new[] { 15, 60 }.Where(tf => !observers.ContainsKey(tf)).ToDictionary(tf => tf, tf => new BoxObserver(tf, BoxOptions.Frozen));
        // The context set excludes keys already present, so this merge has no duplicate keys.
        var all = observers.Concat(context).ToDictionary(x => x.Key, x => x.Value);
        // Each timeframe's own last trap and its alternation count.
        var lastTrap = all.Keys.ToDictionary(tf => tf, _ => ("", -1, 0));
        // Each list holds one ATR value per observer bar, at the same index.
        var atrCache = all.Keys.ToDictionary(tf => tf, _ => new List<double>());
        var levels = new LevelsService(calendar);
        // Row reads elements 0, 1 and 2 of this array as the day, week and month medians.
        var medians = tape.Indicators.Median(MedianMode.Globex);
        var vwap = tape.Indicators.Vwap(VwapAnchor.Cme);
        var rows = new List<TrapRow>();

        // Starting at -1 forces the first bar to load its day.
        var currentDay = -1;
        var dayStart = 0;
        Data.Storage.Bar[] dayBars = [];
        for (var i = 0; i < tape.Count; i++)
        {
            // The loop ends at the first bar dated after the limit, so later bars are never read.
            if (through is { } limit && tape.DayAt(i).Date > limit) { break; }
            if (tape.DayIndexAt(i) != currentDay)
            {
                currentDay = tape.DayIndexAt(i);
                dayStart = i;
                // The whole day's bars, including those after i, are only passed to the trade
                // simulation, which starts after the trap bar. Every other feature reads data up
                // to i.
                dayBars = Enumerable.Range(i, CountOfDay(tape, i)).Select(tape.RawBar).ToArray();
            }
            var day = tape.DayAt(i);
            var bar = tape.RawBar(i);
            // Levels are fed before the observers, so the snapshot taken in Row already includes
            // this bar.
            levels.AddClosedBar(bar, day.Session, day.Segment, day.AccumulatedAdjustmentTicks);

            foreach (var (tf, observer) in all)
            {
                // The state count before this bar marks where this bar's new events begin.
                var startEvents = observer.States.Count;
                observer.OnBarClosed(bar, day.Session, day.Segment, day.AccumulatedAdjustmentTicks);
                // A shrinking state list means the observer reset; forget that timeframe's trap history and ATR.
                if (observer.States.Count < startEvents)
                {
                    // After a reset, the next trap on this timeframe has no previous side and its
                    // alternations start again.
                    lastTrap[tf] = ("", -1, 0);
                    atrCache[tf].Clear();
                }
                // The cache is extended after OnBarClosed, so its last value belongs to the
                // observer's newest bar.
                ExtendAtr(atrCache[tf], observer.Bars);
                // Only states added by this bar are scanned.
                for (var k = Math.Max(0, startEvents); k < observer.States.Count; k++)
                {
                    var state = observer.States[k];
                    if (state.Event != BoxEvent.TrapConfirmed || state.Trap is null) { continue; }
                    // Context timeframes produce no rows, but their trap history is still kept for
                    // HigherTrap.
                    if (observers.ContainsKey(tf))
                    {
                        // Row runs before lastTrap is updated, so it sees the previous trap, not
                        // this one.
                        rows.Add(Row(tf, observer, atrCache[tf], state, i, dayStart, dayBars, tape, day, levels, medians, vwap, all, lastTrap, instrument, commissionPerSide));
                    }
                    var (previous, previousIndex, alternations) = lastTrap[tf];
                    var side = state.Trap.Side == BoxSide.Up ? "up" : "down";
                    // Alternations count consecutive side flips. For example, from ("",-1,0): up
                    // gives 0, then down gives 1, up gives 2, and another up resets to 0.
                    lastTrap[tf] = (side, state.BarIndex, previous != "" && previous != side ? alternations + 1 : 0);
                }
            }
        }

        // Rows are gathered timeframe by timeframe within each bar, so this sort puts them in time
        // order, with lower timeframes first at equal times.
        rows.Sort((a, b) => a.TimeMs == b.TimeMs ? a.Tf.CompareTo(b.Tf) : a.TimeMs.CompareTo(b.TimeMs));
        return rows;
    }

    /// <summary>How many bars of the day starting at <paramref name="first"/> are in the tape.</summary>
    private static int CountOfDay(MinuteTape tape, int first)
    {
        // Counts consecutive bars with the same day index from first, stopping at the tape's end.
        // For example, a day at indexes 100–489 gives 390.
        var day = tape.DayIndexAt(first);
        var count = 0;
        while (first + count < tape.Count && tape.DayIndexAt(first + count) == day) { count++; }
        return count;
    }

    private static TrapRow Row(int tf, BoxObserver observer, List<double> atrs, BoxState state, int i,
        int dayFirst, Data.Storage.Bar[] dayBars, MinuteTape tape, ContractDay day, LevelsService levels,
        IndicatorLine[] medians, IndicatorLine vwap, Dictionary<int, BoxObserver> all,
        Dictionary<int, (string side, int barIndex, int alternations)> lastTrap,
        Data.Instruments.Instrument instrument, decimal commission)
    {
        // Run only passes states whose Trap is non-null.
        var trap = state.Trap!;
        var up = trap.Side == BoxSide.Up;
        // An up trap gives -1 and a down trap gives +1, the trade direction passed to the
        // simulation.
        var direction = up ? -1 : 1;
        var boxHeight = state.Top - state.Bottom;
        var bars = observer.Bars;
        var atr = atrs[^1];
        // ATR values before index 13 are raw bar ranges, so the baseline skips them and averages
        // at most the last 100 values. With 50 values it averages indexes 13–49. With 200 values
        // it averages 100–199. With fewer than 14 values it falls back to the current ATR, giving
        // a ratio of 1.
        var firstRegular = Math.Max(13, atrs.Count - 100);
        var atrMedian = firstRegular < atrs.Count ? atrs.Skip(firstRegular).Average() : atr;
        var price = bars[^1].Close;
        var accumulation = day.AccumulatedAdjustmentTicks;
        // Signed distance from the close in ATR units. A level at 4020 with a close of 4000 and an
        // ATR of 8 gives 2.5. The result is NaN when the value is missing or the ATR is not
        // positive.
        double Atr(double valueTicks) => double.IsNaN(valueTicks) || atr <= 0 ? double.NaN : (valueTicks - price) / atr;
        double Line(IndicatorLine line)
        {
            var raw = line.Values[i];
            // Median values are halved, then shifted by the accumulated adjustment; vwap further
            // down is only shifted.
            return double.IsNaN(raw) ? double.NaN : raw / 2d + accumulation;
        }
        var snapshot = levels.Snapshot(MarketFeatures.Levels);
        var known = snapshot.Levels.Where(l => l.BreakStatus == LevelBreakStatus.Unbroken && !l.ExcludeFromTrading).ToArray();
        var aboveKnown = known.Where(l => l.PriceTicks > price);
        var belowKnown = known.Where(l => l.PriceTicks < price);
        // Intact, tradable levels between the protected edge and the trap's extreme.
        var edge = up ? state.Top : state.Bottom;
        var extreme = up ? trap.Top : trap.Bottom;
        // For an up trap with box top 100 and trap top 110, levels at 105 and 110 count, but one
        // at 100 does not.
        var swept = known.Count(l => up ? l.PriceTicks > edge && l.PriceTicks <= extreme
            : l.PriceTicks < edge && l.PriceTicks >= extreme);
        // The profile covers the day's bars only up to the trap minute.
        var profile = tape.Profiles.Build(ProfileKind.Day, dayFirst, i, false);
        // POC sits at the middle of its row, VAH at the top edge of its row, and VAL at the bottom
        // edge of its row.
        double PocValue() => profile.FromTicks + (profile.PocRow + 0.5) * profile.BinTicks + accumulation;
        double VahValue() => profile.FromTicks + (profile.VahRow + 1) * profile.BinTicks + accumulation;
        double ValValue() => profile.FromTicks + profile.ValRow * profile.BinTicks + accumulation;
        // Includes context timeframes above tf, so 15 and 60 appear for lower timeframes.
        var higher = all.Keys.Where(h => h > tf).OrderBy(h => h).ToArray();
        // A higher timeframe with no running box shows "-".
        static string Side(BoxState? higherState) => higherState is null || higherState.RunSide == BoxSide.None ? "-"
            : higherState.RunSide == BoxSide.Up ? "up" : "down";
        string HigherRun() => string.Join('/', higher.Select(h => $"{h}:{Side(all[h].Current)}"));
        string HigherTrap() => string.Join('/', higher.Select(h => $"{h}:{(lastTrap[h].side == "" ? "-" : lastTrap[h].side)}"));
        // Read before Run records this trap, so these describe the trap before it.
        var (lastSide, lastBar, lastAlternations) = lastTrap[tf];
        var sideName = up ? "up" : "down";
        var localTime = Data.Calendar.TradingCalendar.ToNewYork(tape.TimeAt(i));
        var minute = localTime.Hour * 60 + localTime.Minute;
        // New York minutes map as follows: 18:00–02:59 is Asia, 03:00–09:29 is Europe, and
        // 09:30–17:59 is US.
        var session = minute >= 18 * 60 || minute < 3 * 60 ? "Asia" : minute < 9 * 60 + 30 ? "Europe" : "US";
        // The earlier of the trading cutoff and one minute before the session close.
        var cutoff = Math.Min(RiskControlledReplay.TradingCutoffMs(day.Date), day.Session.CloseMs - Engine.Sessions.SessionCalendar.MinuteMs);
        // Simulation starts at the bar after the trap within dayBars. It gets a price one tick
        // beyond the trap's extreme and the box's far edge: the bottom for an up trap, the top for
        // a down trap.
        var outcome = TrapTrade.Simulate(dayBars, i - dayFirst + 1, cutoff,
            direction, extreme - direction, up ? state.Bottom : state.Top,
            instrument.TickValue, commission, 1);
        return new TrapRow
        {
            TimeMs = tape.TimeAt(i),
            TradingDate = day.Date,
            Tf = tf,
            Side = sideName,
            Direction = direction,
            BoxHeightTicks = boxHeight,
            Atr = Math.Round(atr, 4),
            BoxHeightAtr = atr > 0 ? Math.Round(boxHeight / atr, 4) : double.NaN,
            BoxBars = state.BarIndex - state.BoxStart + 1,
            BoxHighs = state.Highs,
            BoxLows = state.Lows,
            RunBars = trap.End - trap.Start,
            RunDepth = boxHeight > 0 ? Math.Round((double)Math.Abs(extreme - edge) / boxHeight, 4) : double.NaN,
            AtrRatio = atrMedian > 0 ? Math.Round(atr / atrMedian, 4) : double.NaN,
            PreviousSide = lastSide == "" ? "-" : lastSide,
            BarsSincePrevious = lastBar < 0 ? -1 : state.BarIndex - lastBar,
            Alternations = lastSide != "" && lastSide != sideName ? lastAlternations + 1 : 0,
            HigherRun = HigherRun(),
            HigherLastTrap = HigherTrap(),
            LevelAboveAtr = Round(Atr(aboveKnown.Select(l => (double)l.PriceTicks).DefaultIfEmpty(double.NaN).Min())),
            LevelBelowAtr = Round(Atr(belowKnown.Select(l => (double)l.PriceTicks).DefaultIfEmpty(double.NaN).Max())),
            LevelsSwept = swept,
            MedianDayAtr = Round(Atr(Line(medians[0]))),
            MedianWeekAtr = Round(Atr(Line(medians[1]))),
            MedianMonthAtr = Round(Atr(Line(medians[2]))),
            VwapAtr = Round(Atr(double.IsNaN(vwap.Values[i]) ? double.NaN : vwap.Values[i] + accumulation)),
            PocAtr = Round(Atr(PocValue())),
            ValueArea = price > VahValue() ? "above" : price < ValValue() ? "below" : "inside",
            HourNy = localTime.Hour,
            MinuteNy = localTime.Minute,
            Session = session,
            Weekday = day.Date.DayOfWeek.ToString(),
            Outcome = outcome,
            BoxTop = state.Top,
            BoxBottom = state.Bottom,
            BoxStartMs = state.BoxStartMs,
            TrapStartMs = trap.StartMs,
            RunExtreme = extreme,
            CutoffMs = cutoff,
        };
    }

    /// <summary>
    /// Keeps NaN and rounds every other value to four decimals.
    /// </summary>
    private static double Round(double v) => double.IsNaN(v) ? double.NaN : Math.Round(v, 4);

    /// <summary>
    /// Appends the atr series of every bar the observer now has beyond <paramref name="atrs"/>.
    /// The first thirteen values are the bars' own ranges, the fourteenth averages the true ranges of
    /// the first fourteen bars, and later values are smoothed over fourteen bars; the observer wipes
    /// its bars on a reset, so a shorter bar set clears the cache first.
    /// </summary>
    private static void ExtendAtr(List<double> atrs, IReadOnlyList<Data.Storage.Bar> bars)
    {
        // A cache longer than the bar list means the observer reset its bars.
        if (atrs.Count > bars.Count) { atrs.Clear(); }
        for (var i = atrs.Count; i < bars.Count; i++)
        {
            // The first bar has no prior close, so its own close makes the true range equal to
            // high minus low.
            var previousClose = i > 0 ? bars[i - 1].Close : bars[i].Close;
            var range = Math.Max(bars[i].High, previousClose) - Math.Min(bars[i].Low, previousClose);
            // These early values are plain high-low ranges, not true ranges.
            if (i < 13) { atrs.Add(bars[i].High - bars[i].Low); }
            else if (i == 13)
            {
                var value = 0.0;
                for (var j = 0; j <= 13; j++)
                {
                    var pc = j > 0 ? bars[j - 1].Close : bars[j].Close;
                    value += Math.Max(bars[j].High, pc) - Math.Min(bars[j].Low, pc);
                }
                // Seeds the smoothing with the mean true range of bars 0 through 13.
                atrs.Add(value / 14);
            }
            else { atrs.Add((atrs[i - 1] * 13 + range) / 14); }
        }
    }

    /// <summary>
    /// Tags backtest/forward from the one backward split the runner uses, without dropping early samples.
    /// </summary>
    public static SplitPeriods MarkParts(IReadOnlyList<TrapRow> rows, DateOnly from, DateOnly to, string forward)
    {
        // The split is computed over the given from and to dates.
        var split = ForwardSplit.Parse(forward).Split(from, to);
        foreach (var row in rows)
        {
            // Rows before the split's forward start, including those earlier than from, are tagged
            // backtest rather than dropped.
            row.Part = row.TradingDate >= split.ForwardFrom ? "forward" : "backtest";
        }
        return split;
    }

    /// <summary>The rows as CSV, one trap per line.</summary>
    public static string Csv(IReadOnlyList<TrapRow> rows)
    {
        // Null and NaN become empty fields. Other values are written in invariant culture with up
        // to four decimals.
        static string F(double? v) => v is double x && !double.IsNaN(x) ? x.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : "";
        var all = new StringBuilder();
        // The header's column order must match the field array below, one to one.
        all.AppendLine("time_utc,trading_date,part,tf,side,direction,box_height_ticks,atr_ticks,box_height_atr,box_bars,box_highs,box_lows,run_bars,run_depth,atr_ratio,prev_side,bars_since_prev,alternations,higher_run,higher_last_trap,level_above_atr,level_below_atr,levels_swept,median_day_atr,median_week_atr,median_month_atr,vwap_atr,poc_atr,value_area,hour_ny,minute_ny,session,weekday,valid,entry_ticks,risk_ticks,r_edge,r_1r,r_2r,r_3r,mfe_r,minutes_to_edge_exit");
        foreach (var row in rows)
        {
            var o = row.Outcome;
            // Fields are joined with commas and no quoting; HigherRun and HigherLastTrap use '/'
            // inside their values.
            all.AppendLine(string.Join(',', new object?[]
            {
                DateTimeOffset.FromUnixTimeMilliseconds(row.TimeMs).UtcDateTime.ToString("yyyy-MM-dd HH:mm"),
                row.TradingDate.ToString("yyyy-MM-dd"),
                row.Part,
                row.Tf,
                row.Side,
                row.Direction,
                row.BoxHeightTicks,
                F(row.Atr),
                F(row.BoxHeightAtr),
                row.BoxBars,
                row.BoxHighs,
                row.BoxLows,
                row.RunBars,
                F(row.RunDepth),
                F(row.AtrRatio),
                row.PreviousSide,
                row.BarsSincePrevious,
                row.Alternations,
                row.HigherRun,
                row.HigherLastTrap,
                F(row.LevelAboveAtr),
                F(row.LevelBelowAtr),
                row.LevelsSwept,
                F(row.MedianDayAtr),
                F(row.MedianWeekAtr),
                F(row.MedianMonthAtr),
                F(row.VwapAtr),
                F(row.PocAtr),
                row.ValueArea,
                row.HourNy,
                row.MinuteNy,
                row.Session,
                row.Weekday,
                o.Valid ? 1 : 0,
                o.Valid ? o.EntryTicks : "",
                o.Valid ? o.RiskTicks : "",
                F(o.REdge),
                F(o.R1),
                F(o.R2),
                F(o.R3),
                o.Valid ? F(o.MfeR) : "",
                o.Valid && o.REdge is not null ? o.MinutesToEdgeExit : "",
            }));
        }
        // Each row ends with the platform newline from AppendLine.
        return all.ToString();
    }
}
