using System.Globalization;

namespace FuturesTester.Statistics.Optimization;

/// <summary>Ось оптимизации: имя параметра и перечень его значений.</summary>
public sealed record ParameterRange(string Key, IReadOnlyList<string> Values, bool Ordered);

public static class OptimizationGrid
{
    public const int MaxValues = 1000;
    public const int MaxCombinations = 5000;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Разбор одной оси. «от:до:шаг» порождает арифметическую прогрессию от начала в
    /// сторону конца. Иначе значения перечисляются через «|», повторы отбрасываются.
    /// Для групп новостей есть особые режимы: together, each, allbutone.
    /// </summary>
    public static ParameterRange Parse(string key, string spec, IReadOnlyDictionary<string, string> baseSettings)
    {
        spec = (spec ?? "").Trim();

        // Pattern binds as key == "groups" && (spec is one of the three), so other keys with these
        // words fall through to the list parser.
        if (key == "groups" && spec is "together" or "each" or "allbutone")
        {
            var chosen = (baseSettings.GetValueOrDefault("groups") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (chosen.Length == 0) throw new ArgumentException("Оптимизация групп новостей: сначала выберите группы");
            if (spec == "allbutone" && chosen.Length < 2) throw new ArgumentException("«Все, кроме одной» — нужно хотя бы две группы");

            var values = spec switch
            {
                "each" => chosen,                                                                      // по одной
                "allbutone" => chosen.Select(g => string.Join(',', chosen.Where(x => x != g))).ToArray(), // каждая — за скобками
                _ => new[] { string.Join(',', chosen) },                                                // все вместе — одно сочетание
            };
            return new ParameterRange(key, values, Ordered: false);
        }

        var range = spec.Split(':');
        if (range.Length == 3)
        {
            // Commas are read as decimal points, so 0,5 and 0.5 both parse.
            if (!decimal.TryParse(range[0].Replace(',', '.'), NumberStyles.Number, Inv, out var from) ||
                !decimal.TryParse(range[1].Replace(',', '.'), NumberStyles.Number, Inv, out var to) ||
                !decimal.TryParse(range[2].Replace(',', '.'), NumberStyles.Number, Inv, out var step) || step <= 0)
                throw new ArgumentException($"«{key}»: от:до:шаг с шагом больше нуля, а не «{spec}»");

            // Сколько значений встанет со счётом вперёд: считается сразу, до самого массива,
            // потому что одна опечатка шага может дать десятки тысяч строк в выводе.
            long steps = (long)Math.Floor(Math.Abs(to - from) / step) + 1;
            if (steps > MaxValues)
                throw new ArgumentException($"«{key}»: {steps} значений — больше {MaxValues}; возьмите шаг крупнее");

            // A range given high to low counts downward with the same positive step.
            decimal sign = to >= from ? 1 : -1;
            return new ParameterRange(key,
                Enumerable.Range(0, (int)steps).Select(i => (from + sign * step * i).ToString("0.############", Inv)).ToArray(),
                Ordered: true);
        }

        var items = spec.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (items.Length == 0) throw new ArgumentException($"«{key}»: пустой список");
        // Duplicates are removed keeping first-seen order.
        return new ParameterRange(key, items.Distinct().ToArray(), Ordered: false);
    }

    /// <summary>Декартово произведение осей поверх основных настроек; только перебор — без знания, что внутри.</summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> Combinations(
        IReadOnlyDictionary<string, string> baseSettings, IReadOnlyList<ParameterRange> ranges)
        => Indexed(baseSettings, ranges).Select(c => c.Settings).ToArray();

    /// <summary>
    /// То же, что <see cref="Combinations"/>, но вместе с номерами значений по каждой оси.
    /// </summary>
    internal static IReadOnlyList<(IReadOnlyDictionary<string, string> Settings, int[] Indices)> Indexed(
        IReadOnlyDictionary<string, string> baseSettings, IReadOnlyList<ParameterRange> ranges)
    {
        // An empty list of ranges gives one combination, the base settings alone; an axis with no
        // values gives zero.
        long count = ranges.Aggregate(1L, (n, r) => n * r.Values.Count);
        if (count > MaxCombinations)
            throw new ArgumentException($"{count} сочетаний — больше {MaxCombinations}; сократите диапазоны или шаги");

        var combos = new List<(IReadOnlyDictionary<string, string>, int[])>((int)count);
        var indices = new int[ranges.Count];
        for (long i = 0; i < count; i++)
        {
            long rest = i;
            // Mixed-radix decoding: the last axis changes fastest. With axes of 2 and 3 values, i
            // = 4 gives indices 1 and 1.
            for (int k = ranges.Count - 1; k >= 0; k--)
            {
                indices[k] = (int)(rest % ranges[k].Values.Count);
                rest /= ranges[k].Values.Count;
            }

            var s = new Dictionary<string, string>(baseSettings);
            // Axis values override base settings with the same key.
            for (int k = 0; k < ranges.Count; k++) s[ranges[k].Key] = ranges[k].Values[indices[k]];
            // Indices is reused across iterations, so each combination keeps its own copy.
            combos.Add((s, (int[])indices.Clone()));
        }
        return combos;
    }
}
