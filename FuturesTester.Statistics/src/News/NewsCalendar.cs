/*
 * Turns a TradingView economic-calendar response into NewsEvent records, merges them with
 * previously cached events and reads and writes that cache as one JSON file. The methods share no
 * state and can chain as Load, ParseTradingView, Merge and Save, with Months giving month-sized
 * UTC ranges to fetch. Event times are held as Unix milliseconds in UTC, and one set of serializer
 * options serves both saving and loading.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Replay;

namespace FuturesTester.Statistics.News;

/// <summary>
/// TimeMs is Unix milliseconds in UTC; Indicator is empty rather than null when absent, Period is
/// null when absent or empty, and the three numbers are null when missing or unparsable.
/// </summary>
public sealed record NewsEvent(
    string Id, long TimeMs, string Title, string Indicator, int Importance,
    double? Actual, double? Forecast, double? Previous, string? Period, string? Unit);

/// <summary>Календарь макроэкономических событий: разбор ответа TradingView, слияние, сохранение.</summary>
public static class NewsCalendar
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    }; // фиды отдают числа и строкой («0.3»)

    /// <summary>Кэш календаря рядом с прогонами (`news/us-calendar.json`).</summary>
    public static string DefaultPath(string dataRoot) =>
        Path.Combine(Path.GetDirectoryName(RunRegistry.DefaultPath(dataRoot))!, "news", "us-calendar.json");

    /// <summary>Ответ TradingView (массив событий или объект с `result`). Без id, даты или заголовка — пропуск.</summary>
    public static IReadOnlyList<NewsEvent> ParseTradingView(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A bare array is taken as the event list; any other root must be an object with a result
        // property, or GetProperty throws.
        var root = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("result");
        var list = new List<NewsEvent>();
        foreach (var e in root.EnumerateArray())
        {
            static string? Str(string name, in JsonElement e) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Accepts a JSON number or a numeric string parsed with invariant culture, so "0.3"
            // gives 0.3; a missing property leaves v at its default kind and yields null, as does
            // unparsable text.
            static double? Num(string name, in JsonElement e) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble()
                : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

            var id = Str("id", e);
            var date = Str("date", e);
            var title = Str("title", e);
            if (id is null || date is null || title is null)
                continue;
            // A date without an offset is read as UTC; an unparsable date skips the event just
            // like a missing id or title.
            if (!DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
                continue;
            // A missing or non-numeric importance becomes 0.
            var importance = e.TryGetProperty("importance", out var imp) && imp.ValueKind == JsonValueKind.Number ? imp.GetInt32() : 0;
            list.Add(new NewsEvent(id, at.ToUnixTimeMilliseconds(), title, Str("indicator", e) ?? "",
                importance, Num("actual", e), Num("forecast", e), Num("previous", e),
                string.IsNullOrEmpty(Str("period", e)) ? null : Str("period", e), Str("unit", e)));
        }
        return list;
    }

    /// <summary>Кэш + новое; свежие данные (в том числе с тем же id) побеждают.</summary>
    public static IReadOnlyList<NewsEvent> Merge(IEnumerable<NewsEvent> old, IEnumerable<NewsEvent> fresh)
    {
        var byId = new Dictionary<string, NewsEvent>();
        foreach (var e in old)
            byId[e.Id] = e;
        // Running after the old events lets a fresh event replace a cached one with the same id;
        // duplicates inside one sequence keep the last.
        foreach (var e in fresh)
            byId[e.Id] = e;
        // The ordinal id tie-break gives events at the same millisecond a fixed order, so repeated
        // saves produce the same file.
        return [.. byId.Values.OrderBy(e => e.TimeMs).ThenBy(e => e.Id, StringComparer.Ordinal)];
    }

    /// <summary>Границы календарных месяцев от `from` до `to` включительно (для догрузки).</summary>
    public static IEnumerable<(DateTime From, DateTime To)> Months(DateOnly from, DateOnly to)
    {
        // The end is exclusive, midnight UTC after the to day, so the whole last day is covered;
        // if to falls before the start of the from month, nothing is yielded.
        var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        // From the 15th of one month to the 10th two months later this yields two whole months
        // starting on the 1st, then a last range ending at midnight of the 11th.
        for (var start = new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc); start < end; start = start.AddMonths(1))
        {
            var next = start.AddMonths(1);
            yield return (start, next < end ? next : end);
        }
    }

    /// <summary>Перезаписать файл кэша целиком (локальный файл пользователя; атомарно, чтобы обрывы не повредили историю).</summary>
    public static void Save(string path, IReadOnlyList<NewsEvent> events)
    {
        // Creates the news folder if it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteText(path, JsonSerializer.Serialize(events, Json), true);
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty list; malformed JSON throws from the
    /// deserializer.
    /// </summary>
    public static IReadOnlyList<NewsEvent> Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<NewsEvent[]>(AtomicFile.ReadAllText(path), Json) ?? Array.Empty<NewsEvent>()
                          : Array.Empty<NewsEvent>();
}
