/*
 * Builds CME trading sessions for a given date from a schedule's closes, pauses and halts, with
 * optional per-instance close overrides. The constructor merges overrides over the schedule's
 * rows, Get turns a date into UTC open, close and pause times, and Contains tests whether a
 * one-minute bar fits inside a session.
 */
namespace FuturesTester.Engine.Sessions;

using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;

/// <summary>
/// Start and end of a pause, in UTC milliseconds.
/// </summary>
public sealed record SessionPause(long StartMs, long EndMs);

public sealed record TradingSession(DateOnly Date, long OpenMs, long CloseMs, bool IsEarlyClose, IReadOnlyList<SessionPause> Pauses);

/// <summary>CME trading sessions. Bounded historical resources: 2019-2021 daily pause; early closes and 2025-11-28 halts.</summary>
public sealed class SessionCalendar {
    /// <summary>Length of one minute bar in milliseconds.</summary>
    public const long MinuteMs = 60_000L;
    /// <summary>
    /// Coverage limit from holiday gating alone; KnownThrough is the bound Get actually enforces.
    /// </summary>
    public static DateOnly LastCoveredDate => CmeSchedule.LastDate;
    public static DateOnly KnownThrough => CmeSchedule.KnownThrough;
    /// <summary>The observed holiday of the coverage choke, or null.</summary>
    public static (DateOnly Date, string Name)? WaitingHoliday => CmeSchedule.Waiting;
    public static DateOnly CoveredThrough(DateOnly entered, DateOnly today) => CmeSchedule.CoveredThrough(entered, today);
    public static string? HolidayCandidate(DateOnly date) => CmeSchedule.HolidayCandidate(date);
    /// <summary>
    /// Schedule rows merged with the overrides; the schedule's own dictionary is left unchanged.
    /// </summary>
    private readonly IReadOnlyDictionary<DateOnly, TimeOnly?> _specialCloses;
    private readonly CmeSchedule _schedule;

    public SessionCalendar(IReadOnlyDictionary<DateOnly, TimeOnly?>? specialCloses = null) : this(specialCloses, CmeSchedule.Equity) { }
    /// <summary>
    /// Overrides replace schedule rows on the same date, so a null override closes the day and a
    /// time override changes the close.
    /// </summary>
    private SessionCalendar(IReadOnlyDictionary<DateOnly, TimeOnly?>? specialCloses, CmeSchedule schedule) { _schedule = schedule; _specialCloses = Merge(schedule.SpecialCloses, specialCloses); }

    /// <summary>Session calendar for an instrument. Crypto roots have no CME calendar.</summary>
    public static SessionCalendar ForRoot(string root) => Instrument.ByRoot(root).Calendar switch {
        CalendarGroup.EquityIndex => new SessionCalendar(),
        CalendarGroup.Metals => new SessionCalendar(null, CmeSchedule.Metals),
        CalendarGroup.Crypto => throw new ArgumentException($"{root}: у монеты нет календаря CME — её день 00:00–24:00 UTC (ContinuousSeries.Perpetual, D-157)"),
        var other => throw new ArgumentOutOfRangeException(nameof(root), $"{root}: no CME calendar for {other}")
    };
    /// <summary>Precious metal without the 16:15–16:30 pause.</summary>
    public static bool IsMetals(string root) => Instrument.ByRoot(root).Calendar == CalendarGroup.Metals;
    public string Kind => _schedule.Kind;
    /// <summary>
    /// A holiday-flagged early-close day has a session but is not a business day; dates outside the
    /// verified range throw through Get.
    /// </summary>
    public bool IsBusinessDay(DateOnly date) => Get(date) is not null && !_schedule.Holidays.Contains(date);
    private static IReadOnlyDictionary<DateOnly, TimeOnly?> Merge(IReadOnlyDictionary<DateOnly, TimeOnly?> historical, IReadOnlyDictionary<DateOnly, TimeOnly?>? overrides) {
        var rows = new Dictionary<DateOnly, TimeOnly?>(historical);
        // Session/test supplements can introduce a date that the historical CSV does not cover.
        if (overrides is not null) foreach (var (date, close) in overrides) rows[date] = close;
        return rows;
    }

    /// <returns>null = closed day.</returns>
    public TradingSession? Get(DateOnly tradingDate) {
        if (tradingDate.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) return null;
        // Dates outside FirstDate..KnownThrough are refused unless an override covers them.
        if ((tradingDate < CmeSchedule.FirstDate || tradingDate > CmeSchedule.KnownThrough) && !_specialCloses.ContainsKey(tradingDate))
            throw new InvalidDataException($"CME {_schedule.Kind} calendar is unverified for {tradingDate:yyyy-MM-dd}");
        if (_specialCloses.TryGetValue(tradingDate, out var raw) && raw is null) return null;
        TimeOnly close = raw ?? new TimeOnly(17, 0);
        // Overrides skip Load's validation, so the close is checked here; 17:00 passes because it
        // is the default.
        if (close <= new TimeOnly(0, 0) || close > new TimeOnly(17, 0)) throw new ArgumentOutOfRangeException(nameof(tradingDate), "Session close must be between 00:00 and 17:00 NY");
        var open = TradingCalendar.SessionOpenUtcMs(tradingDate);
        var closeMs = TradingCalendar.NewYorkToUtcMs(tradingDate.ToDateTime(close));
        // The 16:15–16:30 pause applies only when the schedule has a pause end date, the date is
        // on or before it, and the close is after 16:15.
        SessionPause[] pauses = _schedule.DailyPauseUntil is { } until && tradingDate <= until && close > new TimeOnly(16, 15) ? [
            new SessionPause(TradingCalendar.NewYorkToUtcMs(tradingDate.ToDateTime(new TimeOnly(16, 15))), TradingCalendar.NewYorkToUtcMs(tradingDate.ToDateTime(new TimeOnly(16, 30)))),
        ] : [];
        // Halts are appended after the daily pause.
        if (_schedule.Halts.TryGetValue(tradingDate, out var halts)) pauses = [.. pauses, .. halts.Select(half => new SessionPause(TradingCalendar.NewYorkToUtcMs(half.From), TradingCalendar.NewYorkToUtcMs(half.To)))];
        // Any close other than 17:00 marks an early close.
        return new TradingSession(tradingDate, open, closeMs, close != new TimeOnly(17, 0), pauses);
    }

    /// <summary>
    /// The bar must lie wholly inside open..close and overlap no pause; with a 16:15–16:30 pause, a
    /// 16:14 bar ends exactly at 16:15 and is kept, 16:29 is dropped, and 16:30 is kept.
    /// </summary>
    public static bool Contains(TradingSession session, long barOpenMs) => barOpenMs >= session.OpenMs && barOpenMs + MinuteMs <= session.CloseMs && !session.Pauses.Any(p => barOpenMs < p.EndMs && barOpenMs + MinuteMs > p.StartMs);
}
