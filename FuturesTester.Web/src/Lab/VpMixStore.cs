using System.Text.Json;
using System.Text.RegularExpressions;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web.Lab;

/// <summary>
/// Микс режимов ДЛЯ ОДНОГО инструмента (ТЗ: купил СИ — входы только
/// Внутри, Снизу входов быть не могло; ВМ под этим инструментом не
/// торговать). Файл один на всех: инструментов мало,
/// микс человеческий объём, отдельный файл на каждый был бы оверкиллом.
/// Карта: инструмент → микс.
/// </summary>
public sealed partial class VpMixStore(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    // База заточена под Инструмент-Контракт-Сторона. Паттерны должны
    // совпадать с полями mix («none» или код полосы-тейка).
    [GeneratedRegex(@"^(none|[A-Z][0-9]?-[A-Za-z0-9]+-[A-Za-z0-9]+)$")]
    private static partial Regex Key();

    [GeneratedRegex(@"^[A-Z0-9]{1,6}$")]
    private static partial Regex Root();

    /// <summary>
    /// One lock per instance guards the read-modify-write in Save, so two saves through the same
    /// store cannot drop each other's instrument; separate instances on one path do not share it.
    /// </summary>
    private readonly object _gate = new();

    public IReadOnlyDictionary<string, RobotVpMix> All()
    {
        lock (_gate)
        {
            return Read();
        }
    }

    public void Save(string root, RobotVpMix mix)
    {
        // A null root becomes empty and fails the pattern below; " si " is stored as "SI", so keys
        // differ only by case never coexist.
        root = (root ?? "").Trim().ToUpperInvariant();
        if (!Root().IsMatch(root))
            throw new ArgumentException($"Инструмент «{root}» не подходит");
        foreach (var k in new[] { mix.Inside, mix.Above, mix.Below })
            if (k is null || !Key().IsMatch(k))
                throw new ArgumentException($"Вариант «{k}» не подходит");
        // Each slot may be "none", but at least one must name a variant.
        if (mix.Inside == "none" && mix.Above == "none" && mix.Below == "none")
            throw new ArgumentException("Микс пустой: ни одного варианта");
        // Заметку режем тут же: пришла длинная — храним, но в
        // разумном размере (не истории, а вывода невязки).
        var note = mix.Note is { Length: > 300 } ? mix.Note[..300] : mix.Note;
        lock (_gate)
        {
            // The whole map is reread under the lock and only this instrument's entry is replaced;
            // saving the same root again overwrites it.
            var m = Read();
            m[root] = mix with { Note = note };
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.WriteText(path, JsonSerializer.Serialize(m, Json));
        }
    }

    /// <summary>
    /// A missing file or a JSON null reads as an empty map, and so does malformed JSON. The next
    /// Save then writes only the new entry.
    /// </summary>
    private Dictionary<string, RobotVpMix> Read()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, RobotVpMix>>(
                      AtomicFile.ReadAllText(path), Json) ?? new()
                : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }
}

/// <summary>
/// Микс: ключ варианта для входов Внутри, Выше и Ниже («none» — без
/// варианта) и заметка.
/// </summary>
public sealed record RobotVpMix(
    string Inside, string Above, string Below, string? Note = null);
