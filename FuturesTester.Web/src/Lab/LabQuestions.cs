/*
 * Defines the question sets that interview a trader about their profile and about each trade,
 * along with the fixed choice lists behind them, and validates what comes back. Each Check
 * overload throws LabTradingException with a user-facing message on the first rule broken.
 * Otherwise it returns a new record in which free text is trimmed, blank text becomes null, and
 * code lists are deduplicated. Has, Clean and Codes are the shared helpers, and a choice is valid
 * only when its code matches a dictionary code exactly, case included.
 */
using System.Text.RegularExpressions;

namespace FuturesTester.Web.Lab;

/// <summary>Вопросы разборщика профиля и их варианты.</summary>
public sealed record LabQuestion(
    string Id, string When, string Text, string Answer,
    IReadOnlyList<LabChoice>? Choices = null);

public static class LabQuestions
{
    /// <summary>
    /// Limits used by the checks below: MaxSetups counts setups after blanks are dropped, and
    /// MaxName and MaxComment are lengths after trimming.
    /// </summary>
    public const int MaxSetups = 8;
    public const int MaxName = 40;
    public const int MaxComment = 500;
    public const int MaxLines = 100;

    /// <summary>
    /// There is one choice per LabTimeframe value, with code and label both set to the enum name,
    /// so a timeframe code must be spelled exactly as the member.
    /// </summary>
    public static readonly IReadOnlyList<LabChoice> Timeframes =
        Enum.GetValues<LabTimeframe>().Select(t => new LabChoice(t.ToString(), t.ToString())).ToArray();

    /// <summary>Инструменты разметки — под буквы hotkeyLabel на графике.</summary>
    public static readonly IReadOnlyList<LabChoice> Tools =
    [
        new("levels", "Уровни D/W/M"), new("median", "Медиана"),
        new("vwap", "VWAP"), new("profile", "Профиль объёма"),
        new("bigtrades", "Big Trades"), new("bollinger", "Bollinger"),
        new("atr", "ATR"), new("lines", "Свои линии")
    ];

    public static readonly IReadOnlyList<LabChoice> Sessions =
    [
        new("asia", "Азия"), new("europe", "Европа"), new("us", "США")
    ];

    public static readonly IReadOnlyList<LabChoice> ExitStyles =
    [
        new("target", "По цели"), new("r", "По R"), new("level", "По уровню"), new("manual", "Вручную")
    ];

    public static readonly IReadOnlyList<LabChoice> Grades =
    [
        new("A", "A — уверен"), new("B", "B — средне"), new("C", "C — сомневался")
    ];

    public static readonly IReadOnlyList<LabChoice> ExitReasons =
    [
        new("reversal", "Разворот"), new("fear", "Страх"), new("news", "Новость"),
        new("time", "Время"), new("other", "Другое")
    ];

    /// <summary>
    /// Codes are the strings true and false, so the answer maps onto a yes/no flag; the two lists
    /// differ only in their labels.
    /// </summary>
    private static readonly IReadOnlyList<LabChoice> PlanOrImpulse =
    [
        new("true", "По плану"), new("false", "Импульсивно")
    ];

    private static readonly IReadOnlyList<LabChoice> PlanOrHand =
    [
        new("true", "По плану (стоп, цель)"), new("false", "Вручную")
    ];

    /// <summary>Разбор профиля — разовый, по одному вопросу.</summary>
    public static readonly IReadOnlyList<LabQuestion> Profile =
    [
        new("mainTf", "once", "На каком таймфрейме вы входите?", "one", Timeframes),
        new("contextTfs", "once", "На каких старших таймфреймах смотрите контекст?", "many", Timeframes),
        new("setups", "once", "Какие сетапы вы торгуете? Своими словами, 1–8 названий", "names"),
        new("tools", "once", "На что смотрите при входе?", "many", Tools),
        new("sessions", "once", "Когда торгуете? Сессии или часы Нью-Йорка", "many", Sessions),
        new("exitStyle", "once", "Как обычно выходите?", "one", ExitStyles)
    ];

    /// <summary>Разбор сделки — на входе и на закрытии.</summary>
    public static readonly IReadOnlyList<LabQuestion> Trade =
    [
        new("setup", "entry", "Какой сетап?", "setup"),
        new("grade", "entry", "Насколько уверены?", "one", Grades),
        new("exitPlanned", "close", "Выход по плану или вручную?", "one", PlanOrHand),
        new("exitReason", "close", "Почему вручную?", "one", ExitReasons),
        new("entryPlanned", "close", "Вход был по плану или импульсивный?", "one", PlanOrImpulse),
        new("comment", "close", "Комментарий", "text")
    ];

    /// <summary>
    /// Two-digit 24-hour time: 09:30 and 23:59 pass, while 9:30 and 24:00 fail.
    /// </summary>
    private static readonly Regex Hours = new(@"^([01]\d|2[0-3]):[0-5]\d$",
        RegexOptions.CultureInvariant);

    /// <summary>Проверить заметку к сделке: выборы — только из словаря, тексты — подрезать.</summary>
    public static LabTradeNote Check(LabTradeNote note, bool closed)
    {
        // Null fields mean the question was not answered and are skipped; only given values are
        // checked.
        if (note.Grade is not null && !Has(Grades, note.Grade)) throw new LabTradingException("Уверенность: A, B или C");
        // Before the trade closes, neither exit answer may be set.
        if (!closed && (note.ExitPlanned is not null || note.ExitReason is not null))
            throw new LabTradingException("Про выход — после закрытия сделки");
        if (note.ExitReason is not null && !Has(ExitReasons, note.ExitReason))
            throw new LabTradingException("Причина выхода: нет варианта «" + note.ExitReason + "»");
        // A reason needs ExitPlanned to be explicitly false; if it is null or true, the note is
        // rejected.
        if (note.ExitReason is not null && note.ExitPlanned != false)
            throw new LabTradingException("Причина — только у выхода вручную");
        return note with
        {
            Setup = Clean(note.Setup, MaxName, "Сетап"),
            Comment = Clean(note.Comment, MaxComment, "Комментарий")
        };
    }

    /// <summary>
    /// То, что было на графике при заявке. Таймфреймы и индикаторы — из словаря;
    /// линии — вид line или box и две положительные цены.
    /// </summary>
    public static LabOrderSeen Check(LabOrderSeen? seen, LabTimeframe? tf)
    {
        // Size limits run first, on the raw input, before any element is inspected; a null seen
        // passes and yields a record with only the timeframe filled.
        if ((seen?.RecentTfs?.Count ?? 0) > 16 || (seen?.Indicators?.Count ?? 0) > 16)
            throw new LabTradingException("Слишком длинный список");
        if (seen?.Lines is { Count: > MaxLines })
            throw new LabTradingException($"Линий с графика — не больше {MaxLines}");
        var lines = seen?.Lines?.Select(l =>
        {
            // NaN, infinities, zero and negative prices are rejected, as is any kind other than
            // line or box (case-sensitive).
            if (l.Kind is not ("line" or "box") || !double.IsFinite(l.A) || !double.IsFinite(l.B)
                || l.A <= 0 || l.B <= 0)
                throw new LabTradingException("Линия с графика: вид line или box и две цены");
            return l;
        }).ToArray();
        // An empty lines array is stored as null, so absent and empty both become null.
        return new LabOrderSeen(
            tf?.ToString(), Codes(seen?.RecentTfs, Timeframes, "Таймфрейм"),
            Codes(seen?.Indicators, Tools, "Индикатор"), lines is { Length: > 0 } ? lines : null);
    }

    /// <summary>
    /// Выборы — только варианты словаря, списки — кодами без повторов,
    /// тексты — подрезать, часы — HH:MM, не больше 8 сетапов, уникальных имён.
    /// </summary>
    public static LabTraderProfile Check(LabTraderProfile profile)
    {
        if (profile.MainTf is not null && !Has(Timeframes, profile.MainTf))
            throw new LabTradingException("Таймфрейм входа: нет варианта «" + profile.MainTf + "»");
        if (profile.ExitStyle is not null && !Has(ExitStyles, profile.ExitStyle))
            throw new LabTradingException("Выход: нет варианта «" + profile.ExitStyle + "»");
        // Blank names are cleaned to null and dropped by OfType, so the limit and duplicate checks
        // see only real names.
        var setups = profile.Setups?.Select(s => Clean(s, MaxName, "Название сетапа"))
            .OfType<string>().ToArray();
        if (setups is { Length: > MaxSetups })
            throw new LabTradingException($"Сетапов не больше {MaxSetups}");
        // Duplicates are compared ignoring case, so Breakout and breakout collide, whereas list
        // codes elsewhere are deduplicated case-sensitively.
        if (setups is not null && setups.Distinct(StringComparer.OrdinalIgnoreCase).Count() != setups.Length)
            throw new LabTradingException("Названия сетапов повторяются");
        // Hours come as a pair: both null or both set.
        var hasFrom = profile.HoursFrom is not null;
        if (hasFrom != (profile.HoursTo is not null))
            throw new LabTradingException("Часы: укажите и начало, и конец");
        if (hasFrom && (!Hours.IsMatch(profile.HoursFrom!) || !Hours.IsMatch(profile.HoursTo!)))
            throw new LabTradingException("Часы: в виде 09:30");
        return profile with
        {
            ContextTfs = Codes(profile.ContextTfs, Timeframes, "Старший таймфрейм"),
            Setups = setups,
            Tools = Codes(profile.Tools, Tools, "Инструмент"),
            Sessions = Codes(profile.Sessions, Sessions, "Сессия")
        };
    }

    /// <summary>
    /// Linear scan with exact, case-sensitive comparison of codes.
    /// </summary>
    private static bool Has(IReadOnlyList<LabChoice> choices, string code) =>
        choices.Any(c => c.Code == code);

    private static string? Clean(string? text, int max, string what)
    {
        // Whitespace-only or null text becomes null rather than an empty string.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // Length is measured after trimming, so surrounding spaces do not count toward max.
        return trimmed.Length > max
            ? throw new LabTradingException($"{what}: не длиннее {max} знаков")
            : trimmed;
    }

    private static IReadOnlyList<string>? Codes(
        IReadOnlyList<string>? codes, IReadOnlyList<LabChoice> choices, string what)
    {
        // A null list stays null; an empty list returns an empty array.
        if (codes is null) return null;
        foreach (var code in codes)
            if (!Has(choices, code)) throw new LabTradingException(what + ": нет варианта «" + code + "»");
        // Every code is validated before deduplication, so one bad entry rejects the whole list;
        // repeats are then removed by exact match.
        return codes.Distinct().ToArray();
    }
}
