/*
 * Holds the CME calendar data for one instrument family and the US holiday rules that decide how
 * far that calendar is trusted. CSV rows loaded from an embedded resource supply the closed days,
 * early closes and holiday flags up to EnteredThrough. Past that date, coverage runs forward to
 * today's New York date but stops the day before the first observed holiday that has no row. The
 * static fields are computed once, when the type initialises, so Waiting and LastDate are fixed
 * for the life of the process.
 */
namespace FuturesTester.Engine.Sessions;

using System.Globalization;
using System.IO;
using System.Reflection;
using FuturesTester.Data.Calendar;

/// <summary>Immutable CME calendar resource.</summary>
internal sealed class CmeSchedule {
    /// <summary>
    /// Earliest date a CSV row may carry; SessionCalendar also treats it as the lower bound of
    /// verified dates.
    /// </summary>
    public static readonly DateOnly FirstDate = new(2019, 12, 1);
    /// <summary>
    /// Last date Load accepts in a row; later dates are covered only through CoveredThrough.
    /// </summary>
    public static readonly DateOnly EnteredThrough = new(2027, 6, 17);
    public static readonly (DateOnly Date, string Name)? Waiting = WaitingHoliday(EnteredThrough, TodayNy());
    /// <summary>
    /// Day before the first uncovered holiday after EnteredThrough, or today's New York date when
    /// there is none.
    /// </summary>
    public static readonly DateOnly LastDate = CoveredThrough(EnteredThrough, TodayNy());
    /// <summary>
    /// Takes the larger value, so a clock set before EnteredThrough cannot shrink coverage below
    /// the entered rows.
    /// </summary>
    public static readonly DateOnly KnownThrough = LastDate > EnteredThrough ? LastDate : EnteredThrough;
    /// <summary>
    /// Halts are keyed by trading date and hold New York local times, which Get converts to UTC;
    /// the halt starts on the previous calendar evening.
    /// </summary>
    public static readonly CmeSchedule Equity = new("equity", "cme-equity-2019-2026.csv", new DateOnly(2021, 6, 25),
        new(){{new DateOnly(2025, 11, 28), [(new DateTime(2025, 11, 27, 21, 45, 0), new DateTime(2025, 11, 28, 8, 30, 0))]}});
    /// <summary>Equity without the daily 16:15-16:30 NY pause (precious metals).</summary>
    public static readonly CmeSchedule Metals = new("metals", "cme-metals-2019-2026.csv", null,
        new(){{new DateOnly(2025, 11, 28), [(new DateTime(2025, 11, 27, 21, 49, 0), new DateTime(2025, 11, 28, 8, 30, 0))]}});
    /// <summary>
    /// Converts UTC now to New York so the date rolls over at New York midnight, not the machine's
    /// local midnight.
    /// </summary>
    private static DateOnly TodayNy() => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TradingCalendar.NewYork));
    /// <summary>Last date covered by a pin-forward schedule.</summary>
    public static DateOnly CoveredThrough(DateOnly entered, DateOnly today) =>
        WaitingHoliday(entered, today)?.Date.AddDays(-1) ?? today;

    /// <summary>First observed US holiday strictly after <paramref name="entered"/>, no later than <paramref name="today"/>, for which the data is NOT entered.</summary>
    public static (DateOnly Date, string Name)? WaitingHoliday(DateOnly entered, DateOnly today) {
        // Starts the day after entered, so with today on or before entered the loop never runs and
        // the result is null.
        for (var d = entered.AddDays(1); d <= today; d = d.AddDays(1)) if (HolidayCandidate(d) is { } name) return (d, name);
        return null;
    }

    /// <summary>Observed US holiday of this date, or null. Lenient on which sessions exist.</summary>
    public static string? HolidayCandidate(DateOnly d) {
        // Weekends return before any rule runs, so a Saturday holiday is reported only through its
        // observed Friday.
        if (d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) return null;
        bool Observed(DateOnly n, int month, int day) { var h = new DateOnly(n.Year, month, day); var o = h.DayOfWeek == DayOfWeek.Saturday ? h.AddDays(-1) : h.DayOfWeek == DayOfWeek.Sunday ? h.AddDays(1) : h; return n == h || n == o; }
        // Offset to the first matching weekday plus whole weeks; a month starting Wednesday, asked
        // for Monday, gives (1-3+7)%7 = 5, so day 6 is the first Monday and day 20 the third.
        DateOnly Nth(int year, int month, DayOfWeek day, int n) { var x = new DateOnly(year, month, 1); return x.AddDays((((int)day - (int)x.DayOfWeek + 7) % 7) + 7 * (n - 1)); }
        // Last Monday of May: the fourth Monday, moved one week later if that still falls in May.
        var memorial = Nth(d.Year, 5, DayOfWeek.Monday, 4); memorial = memorial.AddDays(7).Month == 5 ? memorial.AddDays(7) : memorial;
        var thanksgiving = Nth(d.Year, 11, DayOfWeek.Thursday, 4);
        // A Saturday January 1 is observed on the previous December 31, which Observed cannot see
        // because it builds the holiday in d's own year.
        if (Observed(d, 1, 1) || (d.Month == 12 && d.Day == 31 && new DateOnly(d.Year + 1, 1, 1).DayOfWeek == DayOfWeek.Saturday)) return "Новый год";
        if (d == Nth(d.Year, 1, DayOfWeek.Monday, 3)) return "День Мартина Лютера Кинга";
        if (d == Nth(d.Year, 2, DayOfWeek.Monday, 3)) return "День президентов";
        if (d == Easter(d.Year).AddDays(-2)) return "Страстная пятница";
        if (d == memorial) return "День памяти";
        if (Observed(d, 6, 19)) return "Джунтинс";
        // July 3 always counts, which makes the check lenient toward early-close days as well as
        // closed ones.
        if (Observed(d, 7, 4) || (d.Month == 7 && d.Day == 3)) return "День независимости";
        if (d == Nth(d.Year, 9, DayOfWeek.Monday, 1)) return "День труда";
        // The Friday after Thanksgiving is also flagged.
        if (d == thanksgiving || d == thanksgiving.AddDays(1)) return "День благодарения";
        // December 24 is always flagged together with the observed December 25.
        if (Observed(d, 12, 25) || (d.Month == 12 && d.Day == 24)) return "Рождество";
        return null;
    }

    /// <summary>Anonymous Gregorian algorithm.</summary>
    public static DateOnly Easter(int year) {
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451, month = (h + l - 7 * m + 114) / 31, day = ((h + l - 7 * m + 114) % 31) + 1;
        // The formula yields Easter Sunday in March or April; the holiday check subtracts two days
        // to get Good Friday.
        return new DateOnly(year, month, day);
    }
    /// <summary>
    /// Extra intraday stoppages per trading date, stored as New York local times.
    /// </summary>
    public IReadOnlyDictionary<DateOnly, (DateTime From, DateTime To)[]> Halts { get; }
    public string Kind { get; }
    /// <summary>Daily pause applies through this date inclusive. null = pause never existed (precious metals).</summary>
    public DateOnly? DailyPauseUntil { get; }
    /// <summary>
    /// A null value marks a closed day; any other value is an early close before 17:00.
    /// </summary>
    public IReadOnlyDictionary<DateOnly, TimeOnly?> SpecialCloses { get; }
    /// <summary>
    /// Dates whose row has the third column "holiday", whether closed or early-closing.
    /// </summary>
    public IReadOnlySet<DateOnly> Holidays { get; }
    /// <summary>
    /// Every instance reads and parses its own resource when it is constructed.
    /// </summary>
    private CmeSchedule(string kind, string resource, DateOnly? dailyPauseUntil, Dictionary<DateOnly, (DateTime From, DateTime To)[]> halts) {
        Kind = kind; Halts = halts; DailyPauseUntil = dailyPauseUntil;
        (SpecialCloses, Holidays) = Load(resource);
    }

    /// <summary>Loads the CSV resource. Format: date,CLOSED | date,HH:mm[,holiday].</summary>
    private static (IReadOnlyDictionary<DateOnly, TimeOnly?> SpecialCloses, IReadOnlySet<DateOnly> Holidays) Load(string file) {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws when no resource name, or more than one, ends with the file name.
        var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(file));
        using var stream = assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException($"CME schedule resource {file} is missing");
        using var reader = new StreamReader(stream);
        var rows = new Dictionary<DateOnly, TimeOnly?>();
        var holidays = new HashSet<DateOnly>();
        string? raw;
        while ((raw = reader.ReadLine()) != null) {
            // Blank lines and lines starting with '#' are skipped.
            if (raw.Length == 0 || raw.StartsWith('#')) continue;
            var parts = raw.Split(',');
            // Rejects dates that fail to parse, fall outside FirstDate..EnteredThrough, or fall on
            // a weekend.
            bool MalformedDate() => !DateOnly.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
                || parsedDate < FirstDate || parsedDate > EnteredThrough
                || parsedDate.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
            // Only two or three columns are accepted, and a third column must be exactly
            // "holiday".
            if (parts.Length is not (2 or 3) || (parts.Length == 3 && parts[2] != "holiday") || MalformedDate())
                throw new InvalidDataException($"Invalid CME calendar row: {raw}");
            // Parsing cannot fail here because MalformedDate has already accepted the same text.
            var date = DateOnly.ParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            TimeOnly? close = parts[1] == "CLOSED" ? null : TimeOnly.TryParseExact(parts[1], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : throw new InvalidDataException($"Invalid CME close: {raw}");
            // An early close must lie strictly between 00:00 and 17:00; 17:00 is the normal close
            // and is not stored.
            if (close is { } invalidClose && (invalidClose <= TimeOnly.MinValue || invalidClose >= new TimeOnly(17, 0))) throw new InvalidDataException($"Invalid CME early close: {raw}");
            // A date that appears twice aborts the whole load instead of letting the later row
            // win.
            if (!rows.TryAdd(date, close)) throw new InvalidDataException($"Duplicate CME calendar date: {date}");
            if (parts.Length == 3) holidays.Add(date);
        }
        return (rows, holidays);
    }
}
