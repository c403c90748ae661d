/*
 * Turns research-screen settings into a volume-profile robot, either one variant or a mix keyed by
 * how the day opens. FromScreen normalizes raw settings into a parameter dictionary and validates
 * it by actually running Mix or Variant, which both start from Common's shared, range-checked
 * values and overlay them onto options parsed by VpMix. Build then chooses VpScenarioRobot or
 * VpMixRobot by "mode", and Strategy defers that call until an execution context exists. Describe,
 * DiscoveryPlan, DiscoveryBase and Module reuse the same dictionary for the robot list, the
 * discovery grid and the lab entry.
 */
using System.Globalization;
using FuturesTester.Engine.Replay;
using FuturesTester.Statistics;
using FuturesTester.Statistics.Discovery;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>Исследовательский модуль «Volume profile: пробой области прошлого дня»: разбор настроек экрана, описание и сборка робота — одного варианта или микса.</summary>
public static class VpRobots
{
    public const string Name = "VolumeProfile";

    /// <summary>Общие параметры, одинаковые для всех сценариев и для всех типов микса.</summary>
    public static (VpSessions Sessions, double MinRR, double MaxRR, int Contracts, VpProtect Protect) Common(
        IReadOnlyDictionary<string, string>? s)
    {
        // A null dictionary, a missing key and a blank value are all treated as absent; present
        // values are trimmed.
        string? Get(string k) => s is not null && s.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        var sessions = VpCore.ParseSessions(Get("sessions"));
        // Commas become periods so "1,5" parses as 1.5 under the invariant culture; text that is
        // not a number makes double.Parse throw rather than fall back to the default.
        double minRR = Get("minRR") is { } a ? double.Parse(a.Replace(',', '.'), CultureInfo.InvariantCulture) : 0.5;
        double maxRR = Get("maxRR") is { } b ? double.Parse(b.Replace(',', '.'), CultureInfo.InvariantCulture) : 5;
        // For example minRR 2 with maxRR 1 is rejected, while minRR equal to maxRR is allowed.
        if (minRR <= 0 || maxRR < minRR || maxRR > 50) throw new ArgumentException("RR: минимум больше нуля, максимум не меньше минимума и не больше 50");
        // Non-numeric text fails TryParse and produces the same range message as 0 or 41.
        if (!int.TryParse(Get("contracts") ?? "1", out var contracts) || contracts < 1 || contracts > 40)
            throw new ArgumentException("Контрактов — от 1 до 40");
        return (sessions, minRR, maxRR, contracts, VpQuery.ParseProtect(Get("protect")));
    }

    /// <summary>Микс: ключ сценария для каждого типа начала дня; «none» — не торгуем.</summary>
    public static Dictionary<string, VpScenarioOptions?> Mix(IReadOnlyDictionary<string, string>? s)
    {
        var (sessions, minRR, maxRR, contracts, protect) = Common(s);
        // Unlike Common's helper, this one neither trims nor drops blank values, so they reach
        // VpMix.Choose unchanged.
        string? Get(string k) => s is not null && s.TryGetValue(k, out var v) ? v : null;
        var chosen = VpMix.Choose(Get("inside"), Get("above"), Get("below"));
        // At least one day-open type must map to a parsed scenario.
        if (chosen.Values.All(v => v is null)) throw new ArgumentException("Выберите в миксе хотя бы один вариант");
        // Null entries stay null so that VpMixRobot, which skips null options, does not trade that
        // day-open type.
        return chosen.ToDictionary(c => c.Key, c => c.Value is { } v
            ? v with { Sessions = sessions, MinRR = minRR, MaxRR = maxRR, Contracts = contracts, Protect = protect } : null);
    }

    /// <summary>Один вариант — ключ <c>Scenario-Stop-Reduce</c>.</summary>
    public static VpScenarioOptions Variant(IReadOnlyDictionary<string, string>? s)
    {
        var (sessions, minRR, maxRR, contracts, protect) = Common(s);
        // A missing key passes null to VpMix.Parse; if Parse returns null, the message quotes the
        // key as given.
        var key = s is not null && s.TryGetValue("key", out var k) ? k : null;
        var options = VpMix.Parse(key)
                      ?? throw new ArgumentException($"Нет варианта «{key}»");
        return options with { Sessions = sessions, MinRR = minRR, MaxRR = maxRR, Contracts = contracts, Protect = protect };
    }

    /// <summary>Словарь параметров робота из настроек экрана; проверяется сборкой варианта или микса.</summary>
    public static Dictionary<string, string> FromScreen(IReadOnlyDictionary<string, string>? s)
    {
        string? Get(string k) => s is not null && s.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        // Only the exact trimmed text "true" counts as checked.
        bool On(string x) => Get(x) == "true";   // флажок сессии: на экране галочка, в переходе — true/false
        // An explicit sessions string wins; otherwise the flags are joined, e.g. europe and
        // america true gives "europe,america".
        var sessions = Get("sessions") ?? string.Join(",", new[] { "asia", "europe", "america" }.Where(On));
        var mode = (Get("mode") ?? "variant").ToLowerInvariant();
        // These defaults match Common's, so the stored dictionary is complete even when the screen
        // sent nothing.
        var result = new Dictionary<string, string> { ["mode"] = mode, ["sessions"] = sessions,
            ["minRR"] = Get("minRR") ?? "0.5", ["maxRR"] = Get("maxRR") ?? "5", ["contracts"] = Get("contracts") ?? "1" };
        if (string.IsNullOrEmpty(sessions)) throw new ArgumentException("Отметьте хотя бы одну сессию");
        var protect = VpQuery.ParseProtect(Get("protect"));
        // Protect is stored only when it is not None, so default dictionaries omit it.
        if (protect != VpProtect.None) result["protect"] = protect.ToString();
        // Without an explicit key, scenario, stop and reduce are joined with hyphens, e.g. A, S1
        // and no reduce give "A-S1-None".
        if (mode == "mix") foreach (var type in VpMix.Types) result[type] = Get(type) ?? "none";
        else result["key"] = Get("key") ?? $"{Get("scenario")}-{Get("stop")}-{Get("reduce") ?? "None"}";
        // The built options are discarded; this call exists only so that invalid settings throw
        // here instead of later in Build.
        if (mode == "mix") Mix(result); else if (mode == "variant") Variant(result);
        else throw new ArgumentException("Режим: variant (один вариант) или mix (микс)");
        return result;
    }

    /// <summary>Короткая строка для перечня роботов и заголовков.</summary>
    public static string Describe(IReadOnlyDictionary<string, string> o)
    {
        // Called to reuse parsing and validation; the indexers below throw if "mode", the mix
        // types or "key" are missing.
        var (sessions, minRR, maxRR, contracts, protect) = Common(o);
        var setup = o["mode"] == "mix"
            ? "микс: " + string.Join("; ", VpMix.Types.Select(t => (t == "inside" ? "внутри области" : t == "above" ? "выше VAH" : "ниже VAL")
                                                                   + " — " + (o[t] == "none" ? "не торгуем" : Key(o[t]))))
            : "вариант " + Key(o["key"]);
        // The Russian culture prints RR with a comma, e.g. 0.5 as "0,5".
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        return $"Volume profile, пробой области стоимости прошлого дня (D-113, D-115): {setup}. "
               + $"Сессии: {string.Join(", ", VpCore.Names(sessions).Select(n => n == "asia" ? "Азия" : n == "europe" ? "Европа" : "Америка"))}; "
               + $"RR цели от {minRR.ToString(ru)} до {maxRR.ToString(ru)}"
               + $"{(protect == VpProtect.None ? "" : $"; защита прибыли {protect}")}; {contracts} контр.; одна сделка в день, выход в 16:45.";
    }

    /// <summary>Период, итоги за который уже смотрели.</summary>
    public static readonly DateOnly SeenFrom = new(2024, 10, 23), SeenTo = new(2026, 10, 23);

    /// <summary>
    /// The main dimension lists every variant key joined with "|"; in the sessions secondary "|"
    /// separates alternatives and commas join sessions within one.
    /// </summary>
    public static DiscoveryPlan DiscoveryPlan() => new(Name,
        [("key", string.Join("|", VpScenarioOptions.All().Select(v => v.Key)))],
        [new DiscoverySecondary("minRR", "0.5:2:0.5"),
         new DiscoverySecondary("maxRR", "2:6:1"),
         new DiscoverySecondary("protect", "None|P1|P2|P3|P4"),
         // Три наборных фильтра сессий — готовые варианты.
         new DiscoverySecondary("sessions", "america|europe,america|asia,europe,america")],
        RiskKey: null, SlippageKey: null, RiskLadder: [],
        Seen: [new DiscoverySeen(SeenFrom, SeenTo, "итоги volume profile за 2 года смотрели в D-113 – D-117")]);

    /// <summary>База перебора: один вариант с параметрами по умолчанию поверх настроек экрана.</summary>
    public static Dictionary<string, string> DiscoveryBase(IReadOnlyDictionary<string, string>? screen)
    {
        // The defaults are scenario A, stop S1, no reduction and America only; screen values then
        // overwrite them.
        var defaults = new Dictionary<string, string> { ["scenario"] = "A", ["stop"] = "S1", ["reduce"] = "None",
            ["america"] = "true", ["minRR"] = "0.5", ["maxRR"] = "5", ["contracts"] = "1" };
        foreach (var (k, v) in screen ?? new Dictionary<string, string>()) defaults[k] = v;
        // Forced after the overlay so that a mix chosen on screen never becomes the discovery
        // base.
        defaults["mode"] = "variant";
        var prototype = FromScreen(defaults);
        // Because FromScreen omits protect when it is None, it is added here so the base always
        // carries the key that the plan varies.
        prototype.TryAdd("protect", "None");
        return prototype;
    }

    /// <summary>
    /// Setting names that the lab module takes from the screen.
    /// </summary>
    private static readonly string[] Keys = ["mode", "scenario", "stop", "reduce", "inside", "above", "below", "asia", "europe", "america", "minRR", "maxRR", "protect", "contracts"];

    /// <summary>Одно исследование «Роботы и эксперименты»: те же настройки, что варианты и микс, плюс выбор режима.</summary>
    public static StrategyModule Module(Func<string, IReadOnlyDictionary<string, string>, StrategyDefinition?> onTape)
        => new(Name, "Volume profile: пробой области прошлого дня",
            "Volume profile",
            "Пробой области стоимости прошлого дня: 9 сценариев начала дня × стопы × сокращения",
            "Вариант пробойных сценариев или их микс (D-113–D-116), как в «Исследование» → «Volume profile» и у робота «Реплея».",
            DiscoveryBase(null), Keys,
            (s, root, _) => onTape(root, s),
            s => Describe(FromScreen(s)),
            DiscoveryPlan(), false, false, true, true,
            Start: screen => DiscoveryBase(screen));

    /// <summary>Стратегия исследования: один вариант или микс по настройкам экрана.</summary>
    public static StrategyDefinition? Strategy(IReadOnlyDictionary<string, string>? screen,
        MinuteTape tape, MarketFeatures features)
    {
        // Validation happens now, so bad settings throw before any definition is created.
        var o = FromScreen(screen);
        // The robot is built per context, with level facts read from that context's levels
        // service.
        return new StrategyDefinition(Name, "Volume profile: пробой области прошлого дня", Describe(o), o,
            context => Build(o, tape, new LabVpFacts(context.Levels, features)));
    }

    /// <summary>Робот по словарю параметров экрана: один вариант или микс.</summary>
    public static IBarStrategy Build(IReadOnlyDictionary<string, string> s, MinuteTape tape, IVpMinuteFacts facts)
    {
        // A null dictionary or a missing mode means "variant"; the mode is trimmed and lowercased
        // only here, while FromScreen lowercases it without trimming.
        var mode = s?.TryGetValue("mode", out var m) == true ? m.Trim().ToLowerInvariant() : "variant";
        return mode switch
        {
            "variant" => new VpScenarioRobot(Variant(s), tape, facts),
            "mix" => new VpMixRobot(Mix(s), tape, facts),
            _ => throw new ArgumentException("Режим робота volume profile: variant (один вариант) или mix (микс)")
        };
    }

    /// <summary>Подпись варианта для перечня роботов: «A (стоп S1, Half)», без сокращения — без его названия.</summary>
    internal static string Key(string key)
    {
        // Text that VpMix.Parse cannot read is returned unchanged; a parsed variant with no
        // reduction gives e.g. "A (стоп S1)".
        var v = VpMix.Parse(key);
        return v is null ? key : $"{v.Scenario} (стоп {v.Stop}{(v.Reduce == VpReduce.None ? "" : $", {v.Reduce}")})";
    }
}
