/*
 * Holds the settings for a strategy that trades against a price run in the window before a news
 * release, and converts them to and from a string-keyed dictionary. ToParameters writes each
 * setting as invariant-culture text under a snake_case key. FromParameters reads such a dictionary
 * back: missing or blank keys fall back to the record's defaults, and unparsable or out-of-range
 * values throw ArgumentException. Describe builds a Russian summary from the same values. The
 * private helpers Str, Int, Dbl, Enum and Bool share the trimming and validation rules that
 * FromParameters relies on.
 */
using System.Globalization;
using FuturesTester.Statistics.News;

namespace FuturesTester.Statistics.Strategies;

/// <summary>
/// Настройки стратегии «новости»: сделка против разгона цены в окне перед выходом новости.
/// </summary>
public sealed record NewsFadeOptions(
    string Groups = "cpi,nfp,fomc,ppi,retail,gdp,ism,pce,jolts",
    int LeadMinutes = 5,
    int WindowMinutes = 120,
    double RunAtr = 3.0,
    bool RequireLevel = true,
    double LevelAtr = 1.5,
    NewsExit Exit = NewsExit.Time,
    NewsStop Stop = NewsStop.None,
    double StopMinAtr = 1.5,
    double StopBufferAtr = 0.25,
    double StopMaxAtr = 6.0,
    double TargetMinAtr = 2.0,
    int Contracts = 1,
    int SlippageTicks = 4,
    TrapSizing Sizing = TrapSizing.Risk,
    decimal RiskDollars = 200m,
    int ExitMinutes = 5)
{
    /// <summary>
    /// Invariant culture keeps numbers in the same text form on any machine, so 1.5 is written as
    /// "1.5" and never as "1,5", and FromParameters can read it back.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string Groups { get; init; } = Groups;
    public int LeadMinutes { get; init; } = LeadMinutes;
    public int WindowMinutes { get; init; } = WindowMinutes;
    public double RunAtr { get; init; } = RunAtr;
    public bool RequireLevel { get; init; } = RequireLevel;
    public double LevelAtr { get; init; } = LevelAtr;
    public NewsExit Exit { get; init; } = Exit;
    public NewsStop Stop { get; init; } = Stop;
    public double StopMinAtr { get; init; } = StopMinAtr;
    public double StopBufferAtr { get; init; } = StopBufferAtr;
    public double StopMaxAtr { get; init; } = StopMaxAtr;
    public double TargetMinAtr { get; init; } = TargetMinAtr;
    public int Contracts { get; init; } = Contracts;
    public int SlippageTicks { get; init; } = SlippageTicks;
    public TrapSizing Sizing { get; init; } = Sizing;
    public decimal RiskDollars { get; init; } = RiskDollars;
    public int ExitMinutes { get; init; } = ExitMinutes;

    /// <summary>Группы как множество: ключи через запятую.</summary>
    public IReadOnlySet<string> GroupSet =>
        Groups.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();

    /// <summary>
    /// The sorted dictionary gives a stable key order. Exit is written as a plain enum name with
    /// exit_minutes beside it, so reading the result back takes the Enum path rather than the
    /// minute1/level5 shorthands.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToParameters() => new SortedDictionary<string, string>
    {
        ["groups"] = Groups,
        ["lead_minutes"] = LeadMinutes.ToString(Inv),
        ["window_minutes"] = WindowMinutes.ToString(Inv),
        ["run_atr"] = RunAtr.ToString(Inv),
        ["require_level"] = RequireLevel ? "true" : "false",
        ["level_atr"] = LevelAtr.ToString(Inv),
        ["exit"] = Exit.ToString(),
        ["exit_minutes"] = ExitMinutes.ToString(Inv),
        ["stop"] = Stop.ToString(),
        ["stop_min_atr"] = StopMinAtr.ToString(Inv),
        ["stop_buffer_atr"] = StopBufferAtr.ToString(Inv),
        ["stop_max_atr"] = StopMaxAtr.ToString(Inv),
        ["target_min_atr"] = TargetMinAtr.ToString(Inv),
        ["contracts"] = Contracts.ToString(Inv),
        ["slippage_ticks"] = SlippageTicks.ToString(Inv),
        ["sizing"] = Sizing.ToString(),
        ["risk_dollars"] = RiskDollars.ToString(Inv),
    };

    /// <summary>Чтение настроек: пропущенное поле — значение по умолчанию, ошибка — исключение.</summary>
    public static NewsFadeOptions FromParameters(IReadOnlyDictionary<string, string> p)
    {
        // A null dictionary is treated as empty, so every setting takes its default.
        p ??= new Dictionary<string, string>();
        var d = new NewsFadeOptions();

        // Exit and its minute count are read together because the shorthand values set both at
        // once.
        var exit = d.Exit;
        var exitMinutes = d.ExitMinutes;
        // The value is matched after lowercasing, so "Level5" gives Level with 5 minutes.
        switch (Str("exit", ref p)?.ToLowerInvariant())
        {
            case "minute1": exit = NewsExit.Time; exitMinutes = 1; break;
            case "minute5": exit = NewsExit.Time; exitMinutes = 5; break;
            case "level1": exit = NewsExit.Level; exitMinutes = 1; break;
            case "level5": exit = NewsExit.Level; exitMinutes = 5; break;
            // Any other value, including a missing key, goes through normal enum parsing; a
            // missing key yields the default Time.
            default: exit = Enum<NewsExit>("exit", d.Exit, ref p); break;
        }
        // An explicit exit_minutes overrides the shorthand: exit=minute1 with exit_minutes=10
        // gives Time with 10 minutes. The allowed range is 1 to 600.
        exitMinutes = Int("exit_minutes", exitMinutes, 1, 600, ref p);

        var groups = d.Groups;
        // A missing key keeps the default list, but a key that is present and empty (or holds only
        // commas) throws below.
        if (p.ContainsKey("groups"))
        {
            var keys = (Str("groups", ref p) ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (keys.Length == 0) throw new ArgumentException("Выберите хотя бы одну группу новостей");
            // Keys are compared exactly, so "CPI" is reported as unknown when the catalogue key is
            // "cpi".
            var unknown = keys.Where(k => NewsGroups.All.All(g => g.Key != k)).ToArray();
            if (unknown.Length != 0) throw new ArgumentException("Нет таких групп новостей: " + string.Join(", ", unknown));
            // The list is rebuilt in the order of NewsGroups.All, so "nfp,cpi,cpi" loses its input
            // order and the repeat.
            groups = string.Join(',', NewsGroups.All.Where(g => keys.Contains(g.Key)).Select(g => g.Key));
        }

        // Each range below is inclusive. RiskDollars passes through double validation and is then
        // cast back to decimal.
        return new NewsFadeOptions(
            Groups: groups,
            LeadMinutes: Int("lead_minutes", d.LeadMinutes, 0, 60, ref p),
            WindowMinutes: Int("window_minutes", d.WindowMinutes, 10, 1440, ref p),
            RunAtr: Dbl("run_atr", d.RunAtr, 0, 100, ref p),
            RequireLevel: Bool("require_level", d.RequireLevel, ref p),
            LevelAtr: Dbl("level_atr", d.LevelAtr, 0.1, 20, ref p),
            Exit: exit,
            Stop: Enum<NewsStop>("stop", d.Stop, ref p),
            StopMinAtr: Dbl("stop_min_atr", d.StopMinAtr, 0, 50, ref p),
            StopBufferAtr: Dbl("stop_buffer_atr", d.StopBufferAtr, 0, 10, ref p),
            StopMaxAtr: Dbl("stop_max_atr", d.StopMaxAtr, 0.5, 100, ref p),
            TargetMinAtr: Dbl("target_min_atr", d.TargetMinAtr, 0, 50, ref p),
            Contracts: Int("contracts", d.Contracts, 1, 10000, ref p),
            SlippageTicks: Int("slippage_ticks", d.SlippageTicks, 0, 200, ref p),
            Sizing: Enum<TrapSizing>("sizing", d.Sizing, ref p),
            RiskDollars: (decimal)Dbl("risk_dollars", (double)d.RiskDollars, 1, 100000, ref p),
            ExitMinutes: exitMinutes);
    }

    public string Describe()
    {
        // Display names follow the catalogue order, not the order in Groups.
        var names = NewsGroups.All.Where(g => GroupSet.Contains(g.Key)).Select(g => g.Name);
        // A lead of zero means entry at the open of the news minute itself.
        var entry = LeadMinutes == 0 ? "на открытии минуты новости (последние секунды перед ней)" : $"за {LeadMinutes} мин до новости, по рынку";
        var exitTime = ExitMinutes == 1 ? "по закрытию первой минуты новости" : $"через {ExitMinutes} мин после новости";
        var exit = Exit == NewsExit.Level ? $"лимитом на ближайшем уровне, иначе {exitTime}" : exitTime;
        var stop = Stop == NewsStop.Level
            ? $"за ближайшим уровнем против сделки не ближе {StopMinAtr.ToString("0.##", Inv)} ATR " +
              $"(+{StopBufferAtr.ToString("0.##", Inv)} ATR запаса), не дальше {StopMaxAtr.ToString("0.##", Inv)} ATR"
            : "без стопа (сделка живёт до выхода по времени)";
        // The size text depends on the stop mode: with a level stop the dollar risk applies per
        // trade, and without a stop it applies per 1 ATR of adverse move.
        var size = Sizing == TrapSizing.Contracts
            ? $"{Contracts} контр."
            : "риск $" + RiskDollars.ToString("0.##", Inv) +
                (Stop == NewsStop.Level ? " на сделку (контрактов — сколько помещается до стопа)"
                                        : " на 1 ATR против (без стопа: контрактов — сколько помещается в это движение)");
        return $"Новости: {string.Join(", ", names)}. " +
               $"Если за {WindowMinutes} мин до входа цену разогнали на {RunAtr.ToString("0.##", Inv)} ATR(M5) и больше — " +
               $"сделка против разгона{(RequireLevel ? ", только у уровня D/W/M (до " + LevelAtr.ToString("0.##", Inv) + " ATR от цены или от вершины разгона)" : "")}. " +
               $"Вход {entry}. Выход {exit}. Стоп {stop}. " +
               $"Размер: {size}; проскальзывание {SlippageTicks} тик. на входе и выходе. " +
               "Факт, прогноз и предыдущее значение записываются к каждой сделке для разбора (факт до новости неизвестен — во вход не идёт).";
    }

    /// <summary>
    /// Returns the trimmed value, or null when the key is missing or maps to null. A
    /// whitespace-only value becomes "", which every caller treats the same as missing.
    /// </summary>
    private static string? Str(string key, ref IReadOnlyDictionary<string, string> p) =>
        p.TryGetValue(key, out var value) && value is not null ? value.Trim() : null;

    private static int Int(string key, int def, int min, int max, ref IReadOnlyDictionary<string, string> p)
    {
        var value = Str(key, ref p);
        if (value is null || value.Length == 0) return def;
        // Parsing uses invariant integer rules and inclusive bounds, so lead_minutes "60" passes
        // and "61" throws.
        if (!int.TryParse(value, NumberStyles.Integer, Inv, out var result) || result < min || result > max)
            throw new ArgumentException($"«{key}»: целое число от {min} до {max}, а не «{value}»");
        return result;
    }

    private static double Dbl(string key, double def, double min, double max, ref IReadOnlyDictionary<string, string> p)
    {
        var value = Str(key, ref p);
        if (value is null || value.Length == 0) return def;
        // Commas become dots, so "1,5" reads as 1.5. The negated comparisons also reject NaN,
        // because every comparison with NaN is false.
        if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, Inv, out var result) || !(result >= min) || !(result <= max))
            throw new ArgumentException($"«{key}»: число от {min.ToString(Inv)} до {max.ToString(Inv)}, а не «{value}»");
        return result;
    }

    private static T Enum<T>(string key, T def, ref IReadOnlyDictionary<string, string> p) where T : struct, Enum
    {
        var value = Str(key, ref p);
        if (value is null || value.Length == 0) return def;
        // Matching is case-insensitive. IsDefined rejects numeric strings such as "7" that
        // TryParse accepts even when no member has that value.
        if (!System.Enum.TryParse<T>(value, true, out var result) || !System.Enum.IsDefined(result))
            throw new ArgumentException($"«{key}»: одно из {string.Join(", ", System.Enum.GetNames<T>())}, а не «{value}»");
        return result;
    }

    private static bool Bool(string key, bool def, ref IReadOnlyDictionary<string, string> p)
    {
        var value = Str(key, ref p);
        // Only lowercase "true"/"false" and "1"/"0" are accepted; "True" throws because the match
        // is exact.
        return value switch
        {
            null or "" => def,
            "true" or "1" => true,
            "false" or "0" => false,
            _ => throw new ArgumentException($"«{key}»: true или false, а не «{value}»"),
        };
    }
}
