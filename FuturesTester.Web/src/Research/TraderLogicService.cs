/*
 * Infers how a trader actually trades from their own closed hand trades. Trades up to the history
 * cutoff are grouped by side and order kind, and each group gets a typical stop (in ATR units at
 * the signal), a target (as a multiple of stop distance), an exit-style summary and the time
 * window in which its signals fall. Groups with a stop become exits for SetupScan.Run over the
 * tape. The scanned places, the trader's examples and the group descriptions then go to
 * TraderLogic.Search. Analyze memoizes one result under a lock.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>Логика, которую видит сам трейдер: не «истина рынка», а как он торгует.</summary>
public static class TraderLogicService
{
/// <summary>
/// Serializes both the cache lookup and the computation, so concurrent calls run Compute one at a
/// time.
/// </summary>
private static readonly object Gate = new object();

/// <summary>
/// Holds at most one entry, because Analyze clears it before storing.
/// </summary>
private static readonly Dictionary<string, TraderLogicResult> Cache = new Dictionary<string, TraderLogicResult>();

/// <summary>
/// An order kind missing here is shown by its raw key in the group label.
/// </summary>
private static readonly Dictionary<string, string> KindNames = new Dictionary<string, string>() {
{ "limit", "лимиткой (к цене, против движения)" },
{ "stop", "стоп-заявкой (пробой)" },
{ "market", "по рынку" }};

/// <summary>Запуск. Последний результат хранится по (база, сделки, данные, настройки).</summary>
public static TraderLogicResult Analyze(
string root,
IReadOnlyList<LabSession> sessions,
ContinuousSeries series,
MinuteTape tape,
SessionCalendar calendar,
Instrument instrument,
BigTradeDays bigTrades,
TraderLogicOptions? options = null)
{
options ??= new TraderLogicOptions(8, 6, 15, 5, 3, 5, 40, null);
// Each trade keeps its session, which Compute needs for AtrM5At at the signal index.
List<(LabSession Day, LabHandTrade Trade)> all = sessions.SelectMany(s => s.HandTrades().Select(t => (s: s, t: t))).ToList();
IEnumerable<LabHandTrade> trades = all.Select(x => x.Trade);
// The data version is the tape length plus the last minute's time, so appending bars changes the
// key; an empty tape gives "0:0".
var key = Key(root, trades, $"{tape.Count}:{(tape.Count > 0 ? tape.TimeAt(tape.Count - 1) : 0L)}", options);
lock (Gate)
{
TraderLogicResult cached;
if (Cache.TryGetValue(key, out cached))
{
return cached;
}

TraderLogicResult result = Compute(root, all, series, tape, calendar, instrument, bigTrades, options);
// Only the latest result survives, so alternating between two inputs recomputes every time.
Cache.Clear();
Cache[key] = result;
return result;
}
}

/// <summary>
/// Each trade contributes the listed fields joined by ":", including the note's EntryPlanned flag
/// that Usable checks, so editing a trade changes the key.
/// </summary>
public static string Key(string root, IEnumerable<LabHandTrade> trades, string dataVersion, TraderLogicOptions options)
{
const string Sep = "|";
var parts = new List<string> {
root,
dataVersion,
options.ToString(),
options.F.ToString() };
parts.AddRange(trades.Select(t => string.Join(":", t.Number, t.TradingDate, t.Side, t.Kind, t.SignalIndex, t.FillIndex, t.FillTicks, t.FillStopTicks, t.FillTargetTicks, t.Closed, t.R, t.Note?.EntryPlanned, t.Exit, t.BreakEven, t.MinutesHeld)));
return string.Join(Sep, parts);
}

/// <summary>
/// A null note or null flag passes; only an explicit false excludes the trade.
/// </summary>
private static bool Usable(LabHandTrade t) =>
t.Closed
&& t.R.HasValue
&& t.Note?.EntryPlanned != false
&& t.SignalIndex >= 0;

/// <summary>Как обычно заканчиваются сделки выбранной группы, если завершать их одинаково.</summary>
public static (double? Stop, double? Target) ExitOf(IReadOnlyList<(LabHandTrade Trade, double? Atr)> trades)
{
// The stop is the median of |fill − stop| divided by ATR, e.g. 8 ticks with ATR 4 gives 2.0; rows
// with no positive ATR or a zero stop distance are skipped.
List<(LabHandTrade Trade, double? Atr)> withAtr = trades.Where(x => x.Atr is > 0 && x.Trade.FillTicks != x.Trade.FillStopTicks).ToList();
double? stop = withAtr.Count == 0
? null
: Median(withAtr.Select(x => Math.Abs(x.Trade.FillTicks - x.Trade.FillStopTicks) / x.Atr!.Value));

List<double> scales = trades
.Where(x => x.Trade.FillTargetTicks is not null && x.Trade.FillTicks != x.Trade.FillStopTicks)
.Select(x => Math.Abs(x.Trade.FillTargetTicks!.Value - x.Trade.FillTicks) / (double)Math.Abs(x.Trade.FillTicks - x.Trade.FillStopTicks))
.ToList();
// For example, a target 16 ticks away with an 8-tick stop gives 2.0. The median is used only when
// at least half the trades had a target; otherwise the result is 0, or null on empty input.
double? target = scales.Count > 0 && scales.Count * 2 >= trades.Count
? Median(scales)
: trades.Count > 0 ? 0 : null;
return (Round(stop), Round(target));
}

private static TraderLogicResult Compute(
string root,
List<(LabSession Day, LabHandTrade Trade)> all,
ContinuousSeries series,
MinuteTape tape,
SessionCalendar calendar,
Instrument instrument,
BigTradeDays bigTrades,
TraderLogicOptions options)
{
// Only trades dated on or before parts.BackTo are learned from, while parts.ForwardTo bounds the
// scan.
HistoryParts parts = SetupRulesService.Parts(tape);
// The news count includes unusable trades.
int news = all.Count(x => SetupRulesService.IsNews(calendar, x.Trade.TradingDate));
List<(LabSession Day, LabHandTrade Trade)> mine = all.Where(x => Usable(x.Trade)).ToList();
List<(LabSession Day, LabHandTrade Trade)> past = mine.Where(x => x.Trade.TradingDate <= parts.BackTo).ToList();

var grid = SetupExit.DefaultScales;
var pooled = new List<(LogicGroupSpec Group, List<(LabSession Day, LabHandTrade Trade)> Members)>();
// Each side gets one group per kind, most frequent first, plus an all-kinds group when more than
// one kind occurs.
foreach (var side in new[] { -1, 1 })
{
var rows = past.Where(x => x.Trade.Side == side).ToList();
var name = side > 0 ? "Покупки" : "Продажи";
var kinds = rows.GroupBy(x => x.Trade.Kind).OrderByDescending(g => g.Count()).ToList();
foreach (IGrouping<string, (LabSession Day, LabHandTrade Trade)> g in kinds)
{
pooled.Add((new LogicGroupSpec(
(side > 0 ? "buy" : "sell") + "-" + g.Key,
name + " " + (KindNames.GetValueOrDefault(g.Key) ?? g.Key),
side,
g.Key,
0,
default,
default),
g.ToList()));
}

if (kinds.Count > 1)
{
pooled.Add((new LogicGroupSpec(side > 0 ? "buy" : "sell", side > 0 ? "Все покупки" : "Все продажи", side, null, 0, default, default), rows));
}
}

var exits = new List<SetupExit>();
var described = new Dictionary<string, (double? Stop, double? Target, LogicExitStyle Style)>();
var groups = new List<LogicGroupSpec>();
int from = int.MaxValue, to = int.MinValue;
foreach ((LogicGroupSpec stem, List<(LabSession Day, LabHandTrade Trade)> members) in pooled)
{
var shape = ExitOf(members.Select(x => (x.Trade, x.Day.AtrM5At(x.Trade.SignalIndex))).ToList());
double? stop = shape.Stop;
double? target = shape.Target;
described[stem.Key] = (stop, target, Style(members.Select(x => x.Trade).ToList()));

// когда оно обычно начинается
List<int> when = members.Select(x => Since18(TimeOnly.FromDateTime(TradingCalendar.ToNewYork(tape.TimeAt(x.Trade.SignalIndex))))).ToList();
// Times are minutes since 18:00 New York, floored to 5 minutes, and hi adds one step capped at 23
// hours. For example, signals at 09:32 (932) and 10:07 (967) give a window of 09:30–10:10.
int lo = when.Count == 0 ? 0 : when.Min() / 5 * 5;
int hi = when.Count == 0 ? 0 : Math.Min(when.Max() / 5 * 5 + 5, 23 * 60);
// Exit is the index this group's exit will get in exits.
LogicGroupSpec row = stem with { Exit = exits.Count, From = At18(lo), To = At18(hi) };
if (stop is not null)
{
exits.Add(new SetupExit(stop.Value, target ?? 0, grid));
from = Math.Min(from, lo);
to = Math.Max(to, hi);
}
else
{
// Groups without a stop are dropped from placed and do not widen the scan window.
row = row with { Exit = -1 };
}

groups.Add(row);
}

List<LogicGroupSpec> placed = groups.Where(g => g.Exit >= 0).ToList();

// Search still runs on empty inputs, so the result keeps its usual shape.
if (past.Count == 0 || placed.Count == 0)
{
TraderLogicResult empty = TraderLogic.Search(root, Array.Empty<ScanPlace>(), Array.Empty<LogicExample>(), Array.Empty<LogicGroupSpec>(), grid, parts, options, null, news).Result;
return empty with { Trades = mine.Count, Later = mine.Count - past.Count,
Note = "Ваших сделок до " + parts.BackTo.ToString("dd.MM.yyyy") + ": " + past.Count + ". Учиться не на чем — торгуйте в «Реплее» на датах раньше этой." };
}

var stopwatch = System.Diagnostics.Stopwatch.StartNew();
// The scan window is the union of the placed groups' windows, and the trader's own signal bars are
// passed as a set.
List<ScanPlace> places = SetupScan.Run(tape, series, calendar, instrument, bigTrades, At18(from), At18(to), exits, mine.Select(x => x.Trade.SignalIndex).ToHashSet(), parts.ForwardTo, 0.50m, 1, false);
Console.WriteLine($"logic: {places.Count} places, {exits.Count} exits, pass {stopwatch.Elapsed.TotalSeconds:0.0} s");
stopwatch.Restart();

// Examples include usable trades after the cutoff.
List<LogicExample> theirs = mine.Select(x => new LogicExample(x.Trade.SignalIndex, x.Trade.TradingDate, x.Trade.Side, x.Trade.Kind, x.Trade.R!.Value)).ToList();
// Search reads each group's stop, target and style by key through this callback.
var results = TraderLogic.Search(root, places, theirs, placed, grid, parts, options, g => described[g.Key], news).Result;
Console.WriteLine($"logic: search {stopwatch.Elapsed.TotalSeconds:0.0} s");
return results;
}

public static LogicExitStyle? Style(IReadOnlyList<LabHandTrade> trades)
{
// Shares are fractions of closed trades that have an exit, rounded to 3 places; for example, 3
// targets out of 8 gives 0.375.
var closed = trades.Where(t => t.Closed && t.Exit is not null).ToList();
if (closed.Count == 0)
{
return null;
}

var held = closed.Where(t => t.MinutesHeld is not null).Select(t => (double)t.MinutesHeld!.Value).ToList();
double Share(System.Func<LabHandTrade, bool> f) => Math.Round((double)closed.Count(f) / closed.Count, 3);
return new LogicExitStyle(
closed.Count,
Share(t => t.Exit == "target"),
Share(t => t.Exit == "stop"),
Share(t => t.Exit == "manual"),
Share(t => t.Exit == "cutoff"),
Share(t => t.BreakEven),
held.Count > 0 ? Median(held) : null,
Share(t => t.Exit == "daily_loss"));
}

private static int Since18(TimeOnly t)
{
int m = t.Hour * 60 + t.Minute - 18 * 60;
// Times before 18:00 count from the previous evening, so 17:59 gives 1439 and 18:00 gives 0.
return (m % 1440 + 1440) % 1440;
}

private static TimeOnly At18(int minutes) => new TimeOnly(18, 0).AddMinutes(minutes);

private static double Median(IEnumerable<double> values)
{
double[] sorted = values.OrderBy(x => x).ToArray();
// Every caller checks for a non-empty input first; with an even count the two middle values are
// averaged.
return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
}

private static double? Round(double? v) => v is null ? null : Math.Round(v.Value, 3);
}
