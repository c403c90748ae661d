namespace FuturesTester.Web.Research;

using System.Globalization;
using static FuturesTester.Web.Research.VpCore;

/// <summary>
/// Параметры прогона в бэктестере: сценарий (пробой / возврат под Пролил1–3), правило стопа, цель, коробка
/// RR, сессии и число контрактов.
/// </summary>
/// <param name="Protect">Защита прибыли</param>
/// <param name="Source">Откуда берутся уровни</param>
public sealed record VpScenarioOptions(
    VpScenario Scenario,
    VpStopRule Stop,
    VpReduce Reduce,
    double MinRR = 0.5,
    double MaxRR = 5,
    VpSessions Sessions = VpSessions.America,
    int Contracts = 1,
    DateOnly? From = null,
    VpProtect Protect = VpProtect.None,
    VpLevelSource Source = VpLevelSource.Day,
    bool Medians = false)
{
    /// <summary>Идентификатор для кэша результатов</summary>
    public string Key => $"{Scenario}-{Stop}-{Reduce}";

    /// <summary>Все комбинации сценария с этими параметрами</summary>
    public static IReadOnlyList<VpScenarioOptions> All(VpQuery q) =>
        All(q.From).Select(v => v with
        {
            Sessions = q.Sessions,
            MinRR = q.MinRR,
            MaxRR = q.MaxRR,
            Protect = q.Protect,
            Source = q.Source,
            Medians = q.Medians,
        }).ToList();

    /// <summary>Все комбинации: сценарий × стоп × урезание, плюс каждый сценарий со стопом за бар и урезанием R6</summary>
    public static IReadOnlyList<VpScenarioOptions> All(DateOnly? from = null)
    {
        var list = new List<VpScenarioOptions>();
        foreach (var s in Enum.GetValues<VpScenario>())
        {
            foreach (var st in Enum.GetValues<VpStopRule>().Where(x => x != VpStopRule.Bar))
                foreach (var r in Enum.GetValues<VpReduce>())
                    list.Add(new VpScenarioOptions(s, st, r, From: from));
            list.Add(new VpScenarioOptions(s, VpStopRule.Bar, VpReduce.R6, From: from));
        }
        return list;
    }
}

/// <summary>Параметры запроса (период + сессии + коробка RR + защита + уровни)</summary>
public sealed record VpQuery(
    DateOnly From,
    DateOnly To,
    VpSessions Sessions,
    double MinRR,
    double MaxRR,
    VpProtect Protect = VpProtect.None,
    VpLevelSource Source = VpLevelSource.Day,
    bool Medians = false)
{
    /// <summary>Идентификатор для кэша результатов</summary>
    public string Key =>
        $"{From:yyyyMMdd}-{To:yyyyMMdd}-{(int)Sessions}-"
        + $"{MinRR.ToString(CultureInfo.InvariantCulture)}-{MaxRR.ToString(CultureInfo.InvariantCulture)}-{Protect}-{Source}-{(Medians ? "M" : "")}";

    /// <summary>Защита прибыли по имени. Пусто — без защиты, мусор — ошибка</summary>
    public static VpProtect ParseProtect(string x)
    {
        if (string.IsNullOrWhiteSpace(x)) return VpProtect.None;
        return Enum.TryParse<VpProtect>(x.Trim(), out var v)
               && Enum.IsDefined(v)
               && !int.TryParse(x, out _)
            ? v
            : throw new ArgumentException($"Нет защиты прибыли «{x}»: None, P1–P4");
    }

    /// <summary>Разбор дат/RR из строк формы; при ошибке бросает ArgumentException с осмысленным текстом</summary>
    public static VpQuery Parse(string from, string to, string sessions, string minRR, string maxRR, DateOnly lastDay, string? protect = null)
    {
        var toDate = ParseDate(to, "") ?? lastDay;
        var fromDate = ParseDate(from, "") ?? toDate.AddYears(-2);
        if (toDate > lastDay) toDate = lastDay;
        if (fromDate >= toDate) throw new ArgumentException("«С» должно быть раньше «по»");
        if (toDate.DayNumber - fromDate.DayNumber < 28) throw new ArgumentException("Период — не меньше четырёх недель");

        var min = ParseNum(minRR, 0.5, "Мин RR");
        var max = ParseNum(maxRR, 5, "Макс RR");
        if (min <= 0 || max < min || max > 50) throw new ArgumentException("RR: минимум больше нуля, максимум не меньше минимума и не больше 50");

        return new VpQuery(fromDate, toDate, ParseSessions(sessions), min, max, ParseProtect(protect!));
    }

    internal static DateOnly? ParseDate(string x, string name)
    {
        if (string.IsNullOrWhiteSpace(x)) return null;
        return DateOnly.TryParseExact(x.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : throw new ArgumentException($"{name}: дата вида 2024-11-01");
    }

    internal static double ParseNum(string x, double fallback, string name)
    {
        if (string.IsNullOrWhiteSpace(x)) return fallback;
        return double.TryParse(x.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : throw new ArgumentException($"{name}: число");
    }
}

/// <summary>Уровни дня и факты цены (начало сессии, вчера) для классификации дня</summary>
public readonly record struct VpDayFacts(VpLevels Area, int PrevHigh, int PrevLow, int Start)
{
    /// <summary>Подходит ли ситуация дня под сценарий</summary>
    public bool Fits(VpScenario s) => s switch
    {
        VpScenario.A => Start > Area.Val && Start < Area.Vah,
        VpScenario.B1 or VpScenario.B2 or VpScenario.B3 => Start >= Area.Vah,
        VpScenario.C1 or VpScenario.C2 or VpScenario.C3 => Start <= Area.Val,
        VpScenario.D1 => Start > PrevHigh,
        _ => Start < PrevLow
    };
}
