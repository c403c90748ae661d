using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FuturesTester.Data.Instruments;
using FuturesTester.Levels.Boxes;

namespace FuturesTester.Statistics.Strategies;

/// <summary>
/// Параметры БОКСОВОЙ стратегии: таймфрейм, стороны, вход, стоп, цель, размер позиции, сессии и определение бокса
/// (свечей для нового бокса, допуск в ATR окна, доля высоты для возврата).
/// </summary>
public sealed partial record BoxTrapOptions(
    int Tf = 15,
    TrapSides Sides = TrapSides.Both,
    TrapEntry Entry = TrapEntry.Confirm,
    int EntryWaitBars = 3,
    TrapStop Stop = TrapStop.Extreme,
    int StopBufferTicks = 1,
    double StopAtr = 1.0,
    TrapTarget Target = TrapTarget.Edge,
    double TargetR = 2.0,
    double MinRr = 0.0,
    TrapSizing Sizing = TrapSizing.Risk,
    decimal RiskDollars = 300m,
    int Contracts = 1,
    bool Asia = true,
    bool Europe = true,
    bool Us = true,
    int BoxAcceptBars = 12,
    double BoxTolerance = 0.3,
    double BoxBack = 0.25,
    double? StopBufferPercent = null,
    string Asset = null)
{
    // Описание стратегии написано по-русски, поэтому проценты в нём форматируются в ru-RU (формат 0,####).
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU"), Inv = CultureInfo.InvariantCulture;

    /// <summary>Запас стопа для монет по умолчанию, в процентах цены.</summary>
    public const double CoinStopBufferPercent = 0.02;

    public int Tf { get; init; } = Tf;
    public TrapSides Sides { get; init; } = Sides;
    public TrapEntry Entry { get; init; } = Entry;
    /// <summary>
    /// Сколько свечей ждать исполнения лимитной заявки при входе <see cref="TrapEntry.Edge"/>/<see cref="TrapEntry.Middle"/>.
    /// </summary>
    public int EntryWaitBars { get; init; } = EntryWaitBars;
    public TrapStop Stop { get; init; } = Stop;
    /// <summary>Запас за крайней точкой выноса в ТИКАХ, если <see cref="StopBufferPercent"/> не задан.</summary>
    public int StopBufferTicks { get; init; } = StopBufferTicks;
    /// <summary>Стоп в ATR от входа (<see cref="TrapStop.Atr"/>), 0,1...20.</summary>
    public double StopAtr { get; init; } = StopAtr;
    public TrapTarget Target { get; init; } = Target;
    /// <summary>Цель в «R» (<see cref="TrapTarget.R"/>), 0,1...20.</summary>
    public double TargetR { get; init; } = TargetR;
    /// <summary>
    /// Минимально допустимое отношение «до цели / до стопа» (в R) на входе — меньше не входить. 0 — без ограничения.
    /// </summary>
    public double MinRr { get; init; } = MinRr;
    public TrapSizing Sizing { get; init; } = Sizing;
    /// <summary>Риск на сделку в долларах при <see cref="TrapSizing.Risk"/>.</summary>
    public decimal RiskDollars { get; init; } = RiskDollars;
    /// <summary>Число контрактов при <see cref="TrapSizing.Contracts"/>.</summary>
    public int Contracts { get; init; } = Contracts;
    public bool Asia { get; init; } = Asia;
    public bool Europe { get; init; } = Europe;
    public bool Us { get; init; } = Us;

    /// <summary>Свечей для нового бокса.</summary>
    public int BoxAcceptBars { get; init; } = BoxAcceptBars;
    /// <summary>
    /// Допуск цены рядом с границей бокса, <b>В ATR ОКНА</b>.
    /// </summary>
    public double BoxTolerance { get; init; } = BoxTolerance;
    /// <summary>
    /// Доля высоты бокса, на которую цена должна вернуться для теста.
    /// </summary>
    public double BoxBack { get; init; } = BoxBack;

    /// <summary>
    /// Запас стопа в <b>процентах ЦЕНЫ</b> (0..5); если задан, заменяет <see cref="StopBufferTicks"/>. <c>null</c> — не задан.
    /// </summary>
    public double? StopBufferPercent { get; init; } = StopBufferPercent;

    /// <summary>
    /// Базовый токен монеты для подписи (<c>"BTC"</c>): буквы и цифры, не длиннее 20 символов, в верхнем регистре.
    /// </summary>
    public string Asset { get; init; } = Asset;

    /// <summary>Параметры для записи в БД.</summary>
    public IReadOnlyDictionary<string, string> ToParameters()
        => CoinParameters.WithCoin(new SortedDictionary<string, string>
        {
            ["tf"] = Tf.ToString(Inv),
            ["sides"] = Sides.ToString(),
            ["entry"] = Entry.ToString(),
            ["entry_wait_bars"] = EntryWaitBars.ToString(Inv),
            ["stop"] = Stop.ToString(),
            ["stop_buffer_ticks"] = StopBufferTicks.ToString(Inv),
            ["stop_atr"] = StopAtr.ToString(Inv),
            ["target"] = Target.ToString(),
            ["target_r"] = TargetR.ToString(Inv),
            ["min_rr"] = MinRr.ToString(Inv),
            ["sizing"] = Sizing.ToString(),
            ["risk_dollars"] = RiskDollars.ToString(Inv),
            ["contracts"] = Contracts.ToString(Inv),
            ["asia"] = Asia ? "true" : "false",
            ["europe"] = Europe ? "true" : "false",
            ["us"] = Us ? "true" : "false",
            ["box_accept_bars"] = BoxAcceptBars.ToString(Inv),
            ["box_tolerance"] = BoxTolerance.ToString(Inv),
            ["box_back"] = BoxBack.ToString(Inv),
        }, StopBufferPercent);

    /// <summary>
    /// Запас стопа за экстремумом — <b><see cref="StopBufferPercent"/> от модуля экстремума, если он задан</b>
    /// (с округлением вверх), иначе <see cref="StopBufferTicks"/>.
    /// </summary>
    public int StopBuffer(int extreme)
        => StopBufferPercent is { } p
            ? (int)decimal.Ceiling(Math.Abs(extreme) * (decimal)p / 100m)
            : StopBufferTicks;

    /// <summary>
    /// ПРАВИЛО бокса этой стратегии; период ATR — из <see cref="BoxOptions.Frozen"/>.
    /// </summary>
    public BoxOptions BoxRule => new(BoxAcceptBars, BoxTolerance, BoxBack, BoxOptions.Frozen.AtrPeriod);

    /// <summary>
    /// Разбирает параметры и отвергает настройку монеты для инструмента, который монетой не является.
    /// </summary>
    public static BoxTrapOptions ForInstrument(IReadOnlyDictionary<string, string> p, string root)
    {
        // Values are parsed and range-checked first, so a malformed parameter reports its own
        // error before the coin check runs.
        var options = FromParameters(p);
        // Coin settings are refused for a root that Instrument.IsCoin does not recognise. Per the
        // message, CME instruments keep their stop buffer in ticks.
        if (options.Coin && !Instrument.IsCoin(root))
            throw new ArgumentException("Запас стопа в % цены — настройка монеты; у CME запас — в тиках");
        return options;
    }

    public static BoxTrapOptions FromParameters(IReadOnlyDictionary<string, string> p)
    {
        // A null dictionary is treated as empty, so every setting takes its record default.
        p ??= new Dictionary<string, string>();
        // This instance only supplies the defaults. It is also the baseline that Describe compares
        // the box settings against.
        var d = new BoxTrapOptions();
        // Blank or whitespace-only values count as absent, so the default applies. Other values
        // are trimmed before parsing, so " 15 " reads as 15.
        string? raw(string key) => p.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

        int integer(string key, int def, int min, int max)
        {
            if (raw(key) is not { } text) return def;
            if (!int.TryParse(text, NumberStyles.Integer, Inv, out var v) || v < min || v > max)
                throw new ArgumentException($"«{key}»: целое число от {min} до {max}, а не «{text}»");
            return v;
        }

        double real(string key, double def, double min, double max)
        {
            if (raw(key) is not { } text) return def;
            // A comma is accepted as the decimal separator, so "0,3" reads as 0.3. NaN is rejected
            // explicitly, and infinities fail the range check.
            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, Inv, out var v)
                || double.IsNaN(v) || v < min || v > max)
                throw new ArgumentException($"«{key}»: число от {min.ToString(Inv)} до {max.ToString(Inv)}, а не «{text}»");
            return v;
        }

        T choice<T>(string key, T def) where T : struct, Enum
        {
            if (raw(key) is not { } text) return def;
            // Enum.TryParse also accepts numeric strings such as "99" that match no member.
            // IsDefined rejects them, so only named members pass, in any letter case.
            if (!Enum.TryParse<T>(text, ignoreCase: true, out var v) || !Enum.IsDefined(v))
                throw new ArgumentException($"«{key}»: одно из {string.Join(", ", Enum.GetNames<T>())}, а не «{text}»");
            return v;
        }

        // Only the exact lowercase "true"/"1" and "false"/"0" are accepted. "True" or "yes" throws
        // instead of falling back to the default.
        bool flag(string key, bool def)
            => raw(key) is not { } text ? def
                : text is "true" or "1" ? true
                : text is "false" or "0" ? false
                : throw new ArgumentException($"«{key}»: true или false, а не «{text}»");

        // The 1..240 range catches non-integers and wild values with the generic message. Only 5,
        // 15 and 60 minutes are actually allowed.
        var tf = integer("tf", d.Tf, 1, 240);
        if (tf is not (5 or 15 or 60))
            throw new ArgumentException($"«tf»: 5, 15 или 60 минут, а не «{tf}»");

        // Every field is validated before the record is built. The first bad key throws, and no
        // partial options are returned.
        var o = new BoxTrapOptions(
            Tf: tf,
            Sides: choice("sides", d.Sides),
            Entry: choice("entry", d.Entry),
            EntryWaitBars: integer("entry_wait_bars", d.EntryWaitBars, 1, 100),
            Stop: choice("stop", d.Stop),
            StopBufferTicks: integer("stop_buffer_ticks", d.StopBufferTicks, 0, 1000),
            StopAtr: real("stop_atr", d.StopAtr, 0.1, 20),
            Target: choice("target", d.Target),
            TargetR: real("target_r", d.TargetR, 0.1, 20),
            MinRr: real("min_rr", d.MinRr, 0, 20),
            Sizing: choice("sizing", d.Sizing),
            RiskDollars: (decimal)real("risk_dollars", (double)d.RiskDollars, 1, 100000),
            Contracts: integer("contracts", d.Contracts, 1, 10000),
            Asia: flag("asia", d.Asia),
            Europe: flag("europe", d.Europe),
            Us: flag("us", d.Us),
            BoxAcceptBars: integer("box_accept_bars", d.BoxAcceptBars, 2, 100),
            BoxTolerance: real("box_tolerance", d.BoxTolerance, 0.05, 5),
            BoxBack: real("box_back", d.BoxBack, 0.05, 0.95),
            StopBufferPercent: raw("stop_buffer_pct") is null ? null : real("stop_buffer_pct", 0, 0, 5),
            Asset: raw("asset") is { } a && a.Length <= 20 && a.All(char.IsAsciiLetterOrDigit)
                ? a.ToUpperInvariant() : null);

        // All three sessions switched off is a configuration error, not an empty run. This check
        // runs after construction because it spans three fields.
        if (!o.Asia && !o.Europe && !o.Us) throw new ArgumentException("Выберите хотя бы одну сессию");
        return o;
    }

    /// <summary>
    /// Короткое описание параметров для строки стратегии: читается сразу, числа — в выражении.
    /// </summary>
    public string Describe()
    {
        // 60 minutes is labelled H1, and the other allowed frames become M5 or M15.
        var frame = Tf == 60 ? "H1" : $"M{Tf}";
        var sides = Sides switch
        {
            TrapSides.Up => "только ловушки вверх (продажа)",
            TrapSides.Down => "только ловушки вниз (покупка)",
            _ => "ловушки вверх (продажа) и вниз (покупка)",
        };
        var entry = Entry switch
        {
            TrapEntry.Edge => $"лимитной заявкой на краю бокса, откуда был вынос (ждать до {EntryWaitBars} свечей {frame})",
            TrapEntry.Middle => $"лимитной заявкой на середине бокса (ждать до {EntryWaitBars} свечей {frame})",
            _ => "по рынку сразу после подтверждения ловушки",
        };
        // An ATR stop ignores both buffers. Otherwise a set percent buffer wins over ticks, the
        // same precedence StopBuffer uses.
        var stop = Stop == TrapStop.Atr
            ? $"{StopAtr.ToString("0.##", Inv)} ATR {frame} от входа"
            : StopBufferPercent is { } bufferPercent
                ? $"за крайней точкой выноса (запас {bufferPercent.ToString("0.####", Ru)} % цены)"
                : $"за крайней точкой выноса (запас в тиках: {StopBufferTicks})";
        var target = Target switch
        {
            TrapTarget.Middle => "середина бокса",
            TrapTarget.Level => "ближайший непробитый уровень",
            TrapTarget.MedianDay => "медиана дня",
            TrapTarget.MedianWeek => "медиана недели",
            TrapTarget.MedianMonth => "медиана месяца",
            TrapTarget.Vwap => "VWAP дня",
            TrapTarget.R => $"{TargetR.ToString("0.##", Inv)} R",
            _ => "противоположный край бокса",
        };
        // Without a valid Asset, the text falls back to the generic word for a coin.
        var asset = Asset ?? "монеты";
        // Coins are sized in lots or USDT risk, and futures in contracts or dollar risk. Any
        // sizing other than Risk shows Contracts.
        var sizing = Coin
            ? Sizing != TrapSizing.Risk ? $"{Contracts} лот. {asset}" : $"риск {RiskDollars.ToString("#,0.##", Ru)} USDT на сделку ({asset} — сколько помещается в риск)"
            : Sizing != TrapSizing.Risk ? $"{Contracts} контр."
                : $"риск ${RiskDollars.ToString("0.##", Inv)} на сделку (контрактов — сколько помещается в риск)";
        // Disabled sessions are dropped, so the joined list shows only the active ones in the
        // order Asia, Europe, US.
        var sessions = new[] { Asia ? "Азия" : null, Europe ? "Европа" : null, Us ? "США" : null }.Where(s => s is not null);
        // The box settings are compared against the record defaults (12 / 0.3 / 0.25). The extra
        // sentence appears only when at least one of them differs.
        var boxChanged = BoxAcceptBars != new BoxTrapOptions().BoxAcceptBars
                        || BoxTolerance != new BoxTrapOptions().BoxTolerance
                        || BoxBack != new BoxTrapOptions().BoxBack;
        // The defaults are printed alongside the changed values, so a report shows both. For
        // example, BoxTolerance 0.5 gives "допуск 0.5 ATR … (заморожено: 12 / 0.3 / 0.25)".
        var boxFreedom = boxChanged
            ? $" Определение бокса изменено (проверка соседних значений, D-048): {BoxAcceptBars} свечей для нового бокса, допуск {BoxTolerance.ToString("0.##", Inv)} ATR, "
              + $"возврат {BoxBack.ToString("0.##", Inv)} высоты (заморожено: {new BoxTrapOptions().BoxAcceptBars} / {new BoxTrapOptions().BoxTolerance.ToString("0.##", Inv)} / {new BoxTrapOptions().BoxBack.ToString("0.##", Inv)})."
            : "";
        // The minimum-R clause is omitted when MinRr is 0, meaning no limit. The closing sentence
        // differs between round-the-clock coins and futures that close at 16:45 New York time.
        return $"Боксы {frame}, {sides}. Вход {entry}. Стоп {stop}. Цель — {target}"
               + (MinRr > 0 ? $", вход только если до цели не меньше {MinRr.ToString("0.##", Inv)} R" : "")
               + $". Размер: {sizing}. Сессии: {string.Join(", ", sessions)}. "
               + (Coin ? "Позиция одна; рынок круглосуточный — закрытия дня нет." : "Позиция одна; в 16:45 Нью-Йорка всё закрывается (Lucid).")
               + boxFreedom;
    }
}
