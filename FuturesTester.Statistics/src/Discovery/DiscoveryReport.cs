using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FuturesTester.Statistics.Discovery;

/// <summary>Отчёт исследования: по этапам — что проверялось, что получилось, пройдено или нет.
/// Числа лежат в этапах и проверках, поэтому окно и страница пишут один текст без своих списков.</summary>
public static class DiscoveryReport
{
    /// <summary>
    /// Ru is used where the code passes a culture explicitly: the risk amount and the p-value.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Вердикт словами для человека.</summary>
    public static string VerdictText(DiscoveryVerdict v) => v switch
    {
        DiscoveryVerdict.Works => "Работать можно",
        DiscoveryVerdict.FinalSeen => "Держится, но финал уже видели — проверять на новых днях",
        DiscoveryVerdict.NotConfirmed => "Не подтвердилось на финальной проверке",
        DiscoveryVerdict.Overfit => "Не держится — подгонка",
        DiscoveryVerdict.NoEdge => "Преимущества нет",
        DiscoveryVerdict.Error => "Ошибка",
        DiscoveryVerdict.RejectedNoTrades => "Мало сделок",
        _ => "Идёт исследование",
    };

    private static string Wf(DiscoveryState st, DiscoveryCriteria criteria)
    {
        try
        {
            // WalkForwardFor is only asked for a span when To is after From. An empty or reversed
            // period falls back to the configured months. The step value is dropped because the
            // report shows only train/test.
            var (train, test, _) = st.To > st.From
                ? criteria.WalkForwardFor(st.From, st.To)
                : (criteria.WfTrainMonths, criteria.WfTestMonths, criteria.WfStepMonths);
            // For example, 24 training and 6 test months print as "24/6".
            return $"{train}/{test}";
        }
        catch (ArgumentException)
        {
            return $"{criteria.WfTrainMonths}/{criteria.WfTestMonths}";
        }
    }

    /// <summary>Целиком — окно и файл <c>report.md</c> пишут одно и то же.</summary>
    public static string Markdown(DiscoveryState st, DiscoveryCriteria criteria)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# Исследование {st.Strategy} на {st.Root} (Discovery, D-073)").AppendLine();
        // The start and finish times are stored in UTC and converted to local time only for
        // display.
        sb.AppendLine($"Период {st.From:dd.MM.yyyy} – {st.To:dd.MM.yyyy}; начато {st.StartedUtc.ToLocalTime():dd.MM.yyyy HH:mm}"
            + (st.FinishedUtc is { } f ? $", закончено {f.ToLocalTime():dd.MM.yyyy HH:mm}" : "")
            + $"; перебрано сочетаний: {st.Combinations}.").AppendLine();

        sb.AppendLine($"## Вердикт: {VerdictText(st.Verdict)}").AppendLine();
        // An empty summary is skipped so the report has no blank paragraph.
        if (!string.IsNullOrEmpty(st.Summary)) sb.AppendLine(st.Summary).AppendLine();
        if (st.Error is { } err) sb.AppendLine($"Ошибка: {err}").AppendLine();

        // The chosen variant is printed only for verdicts that reach a single picked set of
        // parameters.
        if (st.Verdict is DiscoveryVerdict.Works or DiscoveryVerdict.Overfit
            or DiscoveryVerdict.FinalSeen)
        {
            // Parameters are sorted by key because dictionary order is not guaranteed. Sorting
            // keeps report.md identical between runs and after a resume from JSON.
            sb.AppendLine("Выбранный вариант: " + string.Join(", ",
                st.Chosen.OrderBy(x => x.Key).Select(x => x.Key + " = " + x.Value)) + ".").AppendLine();
        }

        foreach (var s in st.Stages)
        {
            sb.AppendLine($"## {s.Title}").AppendLine();
            foreach (var l in s.Lines)
                sb.AppendLine($"- {(l.Passed is { } p ? (p ? "✓ " : "✗ ") : "")}{l.Text}");
            sb.AppendLine();
        }

        foreach (var a in st.Accounts)
        {
            sb.AppendLine($"## Счёт: {a.Account}").AppendLine();
            sb.AppendLine($"Правила: {a.Rules}. {a.Note}").AppendLine();
            sb.AppendLine("| Риск на сделку | Сдать | Слить | Дней до сдачи (медиана) | Дней до слива (медиана) | Итог на счёте (вся история) | Сдано / слито |");
            sb.AppendLine("|---|---|---|---|---|---|---|");
            foreach (var x in a.Rows)
                sb.AppendLine($"| {(x.Risk > 0 ? "$" + x.Risk.ToString("0", Ru) : "по настройкам")}"
                    + $"{(x.Risk == a.RecommendedRisk ? " **←**" : "")} | {x.Pass:P0} | {x.Breach:P0} | "
                    + $"{x.DaysToPass?.ToString() ?? "—"} | {x.DaysToBreach?.ToString() ?? "—"} | "
                    + $"{DiscoveryRunner.Usd(x.AccountNet)} | {x.Passed} / {x.Breached} |");
            sb.AppendLine();
        }

        sb.AppendLine("## Критерии (D-073)").AppendLine();
        sb.AppendLine($"Части истории {criteria.Split}: бэктест — подбор, форвард — отсев у каждого сочетания, финальная проверка — один раз для выбранного. "
            + $"Сделок на бэктесте не меньше {criteria.MinTradesBack}; форвард в плюсе и не меньше {criteria.ForwardRatio:P0} от бэктеста; соседи не меньше {criteria.PlateauRatio:P0}; "
            + $"значимость {criteria.Alpha:P0} на все перебранные сочетания; скользящее окно {Wf(st, criteria)} мес., в плюсе не меньше {criteria.WfPositiveShare:P0} окон, эффективность не меньше {criteria.WfEfficiency:P0}; "
            + $"+{criteria.CostStressTicks} тика проскальзывания — в плюсе; по годам — не меньше {criteria.YearsPositiveShare:P0} лет в плюсе, один год не больше {criteria.MaxYearShare:P0} прибыли; "
            + $"лучше случайного входа с p ≤ {criteria.RandomEntryP.ToString("0.00", Ru)}.");
        // The same text feeds both the window and report.md, so any format change shows up in
        // both.
        return sb.ToString();
    }
}

/// <summary>Строчка этапа: ✓/✗ или просто сведение.</summary>
public sealed class DiscoveryLine
{
    /// <summary>
    /// Text defaults to empty rather than null, so the report never prints "null".
    /// </summary>
    public string Text { get; set; } = "";
    public bool? Passed { get; set; }
}

/// <summary>Эту проверку считают и приёмник, и окно Discovery: написано в одном месте
/// и по одному выбранному варианту, а не в двух разных списках.</summary>
public sealed class DiscoveryCheck
{
    /// <summary>Имя параметра — ключ для закладки (<c>dField(&lt;ключ&gt;)</c>).</summary>
    public string Key { get; set; } = "";
    /// <summary>Как называется проверка на экране.</summary>
    public string Title { get; set; } = "";
    /// <summary>Что именно обнаружилось — с разбивкой по цифрам.</summary>
    public string Value { get; set; } = "";
    /// <summary>Чего хочет проверка — «≥ 19», «не больше 60%».</summary>
    public string Need { get; set; } = "";
    public bool Passed { get; set; }
    public double? Number { get; set; }
    public double? Bar { get; set; }
    /// <summary>
    /// This tells which side of Bar counts as passing when Number is drawn on the Min–Max scale.
    /// </summary>
    public bool HigherIsBetter { get; set; } = true;
    /// <summary>Текст для сводки приёмника — без изменяемого числа.</summary>
    public string Plain { get; set; } = "";
    /// <summary>Что прочитать в этом окошке и как отмечать — и то же, в итоговом отчёте.</summary>
    public string Detail { get; set; } = "";
    /// <summary>Шкала полоски.</summary>
    public double Min { get; set; }
    /// <summary>
    /// The scale defaults to 0–1, which fits share-type checks. Other checks must set Min and Max
    /// themselves.
    /// </summary>
    public double Max { get; set; } = 1.0;
    public string MinLabel { get; set; } = "";
    public string MaxLabel { get; set; } = "";
    /// <summary>По годам — те же числа, что в «Годах» на итоге, чтобы вкладка и итоговый файл не спорили.</summary>
    public List<YearResult> Years { get; set; } = new();
}

/// <summary>Итог года — своя строчка без зависимости от статистики, чтобы вкладка и приёмник делили одно.</summary>
public sealed class YearResult
{
    public decimal Net { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>Строчка воронки и разбивки по грани: «сколько перепробовано, сколько выдержало».</summary>
public sealed class DiscoveryCount
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
    /// <summary>Пробы по этой грани попали в лучшую сотню — награда за соседей.</summary>
    public bool Picked { get; set; }
}

public sealed class DiscoveryPicked
{
    public int BackTrades { get; set; }
    public decimal BackExpectancy { get; set; }
    public int ForwardTrades { get; set; }
    public decimal ForwardExpectancy { get; set; }
}

/// <summary>Этап: заголовок (и короткий для журнала) и строчки по проверкам.</summary>
public sealed class DiscoveryStage
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Short { get; set; } = "";
    public List<DiscoveryLine> Lines { get; set; } = new();

    /// <summary>
    /// Leaving passed at its default adds an information line without a verdict mark.
    /// </summary>
    public void Add(string text, bool? passed = null) =>
        Lines.Add(new DiscoveryLine { Text = text, Passed = passed });
}

/// <summary>Строчка блока предложения по риску: проценты и медианы дней до сдачи и до слива.</summary>
public sealed class RiskRow
{
    public decimal Risk { get; set; }
    /// <summary>
    /// Pass and Breach are shares from 0 to 1, because the report formats them with P0; 0.42 prints
    /// as 42 %.
    /// </summary>
    public double Pass { get; set; }
    public double Breach { get; set; }
    public int? DaysToPass { get; set; }
    public int? DaysToBreach { get; set; }
    public decimal AccountNet { get; set; }
    public int Passed { get; set; }
    public int Breached { get; set; }
}

public sealed class AccountAdvice
{
    public string Account { get; set; } = "";
    public string Rules { get; set; } = "";
    public List<RiskRow> Rows { get; set; } = new();
    /// <summary>Рекомендуемый риск: вероятность сдачи не ниже цели и сливов не выше лимита.</summary>
    public decimal? RecommendedRisk { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>Состояние исследования.</summary>
public sealed class DiscoveryState
{
    public string Id { get; set; } = "";
    public string Strategy { get; set; } = "";
    public string Root { get; set; } = "";
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public int Combinations { get; set; }
    /// <summary>Этапы по порядку, законченные имена — чтобы возобновить с незаконченного.</summary>
    public List<string> Done { get; set; } = new();
    public List<string> Searched { get; set; } = new();
    public Dictionary<string, string> Start { get; set; } = new();
    public Dictionary<string, string> Chosen { get; set; } = new();
    public Dictionary<string, int> Tries { get; set; } = new();
    public List<DiscoveryStage> Stages { get; set; } = new();
    public List<AccountAdvice> Accounts { get; set; } = new();
    public List<string> SeenParts { get; set; } = new();
    public string Why { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<DiscoveryCheck> Checks { get; set; } = new();
    public DiscoveryVerdict Verdict { get; set; }
    public string? Error { get; set; }
    public DateOnly? FinalSeenFrom { get; set; }
    public bool SecondChance { get; set; }
    public decimal? RandomAnyTimeP { get; set; }
    public DiscoveryPicked? Picked { get; set; }
    public List<DiscoveryCount> Funnel { get; set; } = new();

    /// <summary>
    /// The whole state, stages and report data included, is serialized, so a resumed search can
    /// rebuild the same report without recomputing.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// The JSON literal null deserializes to null, and that case is turned into an exception, so
    /// callers never get a null state.
    /// </summary>
    public static DiscoveryState FromJson(string json) =>
        JsonSerializer.Deserialize<DiscoveryState>(json, Json) ?? throw new InvalidDataException("Пустое состояние исследования");

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. Enums are stored as
    /// names, so renaming a DiscoveryVerdict member makes older saved states fail to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
