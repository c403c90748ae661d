/*
 * Keeps strategy cards on disk, one folder per card named by a 32-hex id, holding card.json and an
 * images subfolder. Every public method takes one lock and goes through Read and Write, so the
 * JSON file is the only state. Each edit reads the card, builds a changed copy with a `with`
 * expression, and writes it whole. Each write moves UpdatedUtc strictly forward through Next. Save
 * compares that value with what the caller last saw, which gives it an optimistic conflict check.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web.Cards;

/// <summary>
/// Карточки алгоритмов — папка на карточку: card.json и images/.
/// </summary>
public sealed class CardStore
{
    /// <summary>
    /// MaxRules also caps caption length and MaxMarks also caps mark text length below, so changing
    /// either moves those limits too.
    /// </summary>
    public const int MaxImageBytes = 8 * 1024 * 1024, MaxDescription = 20000, MaxRules = 200, MaxMarks = 500, MaxImages = 100;
    /// <summary>
    /// Save accepts only these strings; the "повреждена" status that List puts on unreadable cards
    /// is not among them.
    /// </summary>
    public static readonly string[] CardStatuses = ["идея", "описана", "на согласовании", "согласована", "отброшена"];
    public static readonly string[] RuleStatuses = ["на согласовании", "согласовано", "отклонено", "вопрос"];
    /// <summary>
    /// Matches the lowercase Guid "N" form that NewId and Create produce; it is checked before any
    /// id is turned into a path.
    /// </summary>
    private static readonly Regex Id = new("^[0-9a-f]{32}$", RegexOptions.Compiled);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _root;
    /// <summary>
    /// Serializes every read and write within this instance only; another CardStore over the same
    /// root does not share it.
    /// </summary>
    private readonly object _gate = new();

    public CardStore(string root) { _root = root; }

    public IReadOnlyList<CardSummary> List()
    {
        lock (_gate)
        {
            if (!Directory.Exists(_root)) return Array.Empty<CardSummary>();
            var result = new List<CardSummary>();
            // Folders whose name is not a card id are skipped silently.
            foreach (var directory in Directory.GetDirectories(_root))
            {
                var id = Path.GetFileName(directory);
                if (!Id.IsMatch(id)) continue;
                try
                {
                    var c = Read(id);
                    result.Add(new CardSummary(c.Id, c.Title, c.Status, c.UpdatedUtc, c.Rules.Count,
                        c.Rules.Count(r => r.Status == "согласовано"), c.Marks.Count, c.Images.Count, c.Strategy));
                }
                catch (Exception e) when (e is JsonException or InvalidDataException or IOException or KeyNotFoundException)
                {
                    result.Add(new CardSummary(id, "Карточка " + id[..8] + "…", "повреждена",
                        Directory.GetLastWriteTimeUtc(directory), 0, 0, 0, 0, null));
                }
            }

            // Newest edits come first.
            return result.OrderByDescending(x => x.UpdatedUtc).ToList();
        }
    }

    public StrategyCard Get(string id) { lock (_gate) return Read(id); }

    public StrategyCard Create(string title)
    {
        title = CheckTitle(title);
        lock (_gate)
        {
            // Id and folder are created under the lock, and card.json is written at once, so Read
            // finds the card straight away.
            var id = Guid.NewGuid().ToString("N");
            var now = Now();
            var card = new StrategyCard(id, title, "идея", "", Array.Empty<CardRule>(), Array.Empty<CardMark>(), Array.Empty<CardImage>(), now, now, null);
            Directory.CreateDirectory(Path.Combine(_root, id));
            Write(card);
            return card;
        }
    }

    public StrategyCard Save(string id, CardUpdate update, DateTime expectedUpdatedUtc)
    {
        // All checks that need no stored data run before the lock is taken.
        var title = CheckTitle(update.Title);
        if (!CardStatuses.Contains(update.Status)) throw new ArgumentException("Статус карточки '" + update.Status + "' неизвестен");
        if ((update.Description ?? "").Length > MaxDescription) throw new ArgumentException($"Описание длиннее {MaxDescription} знаков");
        if (update.Rules.Count > MaxRules) throw new ArgumentException($"Правил больше {MaxRules}");
        lock (_gate)
        {
            var current = Read(id);
            // Optimistic concurrency: the caller must pass the UpdatedUtc it loaded, and any write
            // since then has changed it through Next.
            if (current.UpdatedUtc != expectedUpdatedUtc) throw new CardConflictException("Карточка изменена в другом месте после того, как вы её открыли. Обновите карточку и повторите правку.");
            // The lambda runs lazily but ToArray forces it inside the lock, so a bad rule throws
            // before anything is written.
            var rules = update.Rules.Select(r =>
            {
                if (!RuleStatuses.Contains(r.Status)) throw new ArgumentException("Статус правила '" + r.Status + "' неизвестен");
                if ((r.Text ?? "").Length is > 2000 or 0 || (r.Comment ?? "").Length > 2000) throw new ArgumentException("Текст правила — от 1 до 2000 знаков, комментарий — до 2000");
                // A rule keeps its id only if it has the card-id format, otherwise it gets a new
                // one; a blank author is replaced by a fixed default name.
                return r with
                {
                    Id = Id.IsMatch(r.Id ?? "") ? r.Id : NewId(),
                    Comment = r.Comment ?? "",
                    By = string.IsNullOrWhiteSpace(r.By) ? "Пётр" : r.By.Trim()
                };
            }).ToArray();
            var card = current with { Title = title, Status = update.Status, Description = update.Description ?? "", Rules = rules, UpdatedUtc = Next(current.UpdatedUtc) };
            return Write(card);
        }
    }

    /// <summary>Привязка к стратегии — или null, чтобы убрать.</summary>
    public StrategyCard Link(string id, string? strategy, Func<string, bool> known)
    {
        // A null or blank strategy clears the link; known is only called for a non-empty name.
        strategy = string.IsNullOrWhiteSpace(strategy) ? null : strategy.Trim();
        if (strategy is not null && !known(strategy)) throw new ArgumentException("Нет стратегии «" + strategy + "» в библиотеке");
        lock (_gate)
        {
            var c = Read(id);
            return Write(c with { Strategy = strategy, UpdatedUtc = Next(c.UpdatedUtc) });
        }
    }

    public void Delete(string id)
    {
        // Read first rejects an id that fails the pattern or has no card.json, so the recursive
        // delete only runs on an existing card folder.
        lock (_gate) { Read(id); Directory.Delete(Path.Combine(_root, id), true); }
    }

    public CardMark AddMark(string id, CardMark mark)
    {
        if (string.IsNullOrWhiteSpace(mark.Instrument) || string.IsNullOrWhiteSpace(mark.Tf)) throw new ArgumentException("У пометки нет инструмента или таймфрейма");
        if ((mark.Text ?? "").Length > MaxMarks) throw new ArgumentException("Текст пометки длиннее 500 знаков");
        lock (_gate)
        {
            var c = Read(id);
            // The count limit is checked inside the lock, against stored marks.
            if (c.Marks.Count >= MaxMarks) throw new ArgumentException($"Пометок больше {MaxMarks}");
            // Id, trimmed text and creation time come from the store, not from the caller's mark.
            var m = mark with { Id = NewId(), Text = (mark.Text ?? "").Trim(), CreatedUtc = Now() };
            Write(c with { Marks = [.. c.Marks, m], UpdatedUtc = Next(c.UpdatedUtc) });
            return m;
        }
    }

    public void SetMarkText(string id, string markId, string text)
    {
        if ((text ?? "").Length > MaxMarks) throw new ArgumentException("Текст пометки длиннее 500 знаков");
        lock (_gate)
        {
            var c = Read(id);
            // An unknown markId throws instead of quietly leaving the card unchanged.
            if (!c.Marks.Any(m => m.Id == markId)) throw new KeyNotFoundException("Пометки нет");
            Write(c with { Marks = c.Marks.Select(m => m.Id == markId ? m with { Text = (text ?? "").Trim() } : m).ToList(), UpdatedUtc = Next(c.UpdatedUtc) });
        }
    }

    public void DeleteMark(string id, string markId)
    {
        lock (_gate)
        {
            var c = Read(id);
            if (!c.Marks.Any(m => m.Id == markId)) throw new KeyNotFoundException("Пометки нет");
            Write(c with { Marks = c.Marks.Where(m => m.Id != markId).ToList(), UpdatedUtc = Next(c.UpdatedUtc) });
        }
    }

    public CardImage AddImage(string id, byte[] data, string caption)
    {
        // The format comes from the leading bytes, not from a name: a fixed 8-byte signature means
        // png, three fixed bytes mean jpg, and anything else is rejected.
        var ext = data.Length > 8 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? "png"
            : data.Length > 3 && data[0] == 255 && data[1] == 216 && data[2] == 255 ? "jpg" : null;
        if (ext is null) throw new ArgumentException("Нужна картинка PNG или JPEG");
        if (data.Length > MaxImageBytes) throw new ArgumentException($"Картинка больше {MaxImageBytes / 1024 / 1024} МБ");
        if ((caption ?? "").Length > MaxRules) throw new ArgumentException("Подпись длиннее 200 знаков");
        lock (_gate)
        {
            var c = Read(id);
            if (c.Images.Count >= MaxImages) throw new ArgumentException($"Картинок больше {MaxImages}");
            // The image id doubles as the file name stem, for example "ab…ef.png".
            var file = NewId();
            var image = new CardImage(file, file + "." + ext, (caption ?? "").Trim(), Now());
            var directory = Path.Combine(_root, id, "images");
            Directory.CreateDirectory(directory);
            // The bytes are stored before card.json lists the image.
            File.WriteAllBytes(Path.Combine(directory, image.File), data);
            Write(c with { Images = [.. c.Images, image], UpdatedUtc = Next(c.UpdatedUtc) });
            return image;
        }
    }

    public void SetImageCaption(string id, string imageId, string caption)
    {
        if ((caption ?? "").Length > MaxRules) throw new ArgumentException("Подпись длиннее 200 знаков");
        lock (_gate)
        {
            var c = Read(id);
            if (!c.Images.Any(i => i.Id == imageId)) throw new KeyNotFoundException("Картинки нет");
            Write(c with { Images = c.Images.Select(i => i.Id == imageId ? i with { Caption = (caption ?? "").Trim() } : i).ToList(), UpdatedUtc = Next(c.UpdatedUtc) });
        }
    }

    public void DeleteImage(string id, string imageId)
    {
        lock (_gate)
        {
            var c = Read(id);
            var image = c.Images.FirstOrDefault(i => i.Id == imageId) ?? throw new KeyNotFoundException("Картинки нет");
            var path = Path.Combine(_root, id, "images", image.File);
            // A file that is already missing is tolerated; the entry is removed anyway.
            if (File.Exists(path)) File.Delete(path);
            Write(c with { Images = c.Images.Where(i => i.Id != imageId).ToList(), UpdatedUtc = Next(c.UpdatedUtc) });
        }
    }

    public string ImagePath(string id, string imageId)
    {
        lock (_gate)
        {
            var c = Read(id);
            // The path comes only from a file name listed on the card; whether that file exists is
            // not checked.
            var image = c.Images.FirstOrDefault(i => i.Id == imageId) ?? throw new KeyNotFoundException("Картинки нет");
            return Path.Combine(_root, id, "images", image.File);
        }
    }

    private StrategyCard Read(string id)
    {
        // A null or malformed id is reported as a missing card, the same way as an absent file.
        if (!Id.IsMatch(id ?? "")) throw new KeyNotFoundException("Такой карточки нет");
        var path = Path.Combine(_root, id, "card.json");
        if (!File.Exists(path)) throw new KeyNotFoundException("Такой карточки нет");
        try
        {
            var card = JsonSerializer.Deserialize<StrategyCard>(AtomicFile.ReadAllText(path), Json) ?? throw new InvalidDataException("В файле карточки другой номер");
            // A file whose stored id differs from its folder name counts as damaged.
            if (card.Id != id) throw new InvalidDataException("В файле карточки другой номер");
            // Null collections from hand-edited or older JSON become empty, so callers can use
            // Count and Any without null checks.
            return card with { Rules = card.Rules ?? Array.Empty<CardRule>(), Marks = card.Marks ?? Array.Empty<CardMark>(), Images = card.Images ?? Array.Empty<CardImage>() };
        }
        catch (JsonException e) { throw new InvalidDataException("Файл карточки повреждён: " + e.Message, e); }
    }

    private StrategyCard Write(StrategyCard card)
    {
        var path = Path.Combine(_root, card.Id, "card.json");
        // The whole card is serialized each time; nothing is patched in place.
        AtomicFile.WriteText(path, JsonSerializer.Serialize(card, Json), false);
        return card;
    }

    private static string CheckTitle(string title)
    {
        // Null is treated as empty, so it fails the length check after trimming.
        title = (title ?? "").Trim();
        if (title.Length is > 120 or 0) throw new ArgumentException("Название — от 1 до 120 знаков");
        return title;
    }

    private static string NewId() => Guid.NewGuid().ToString("N");
    private static DateTime Now() => DateTime.UtcNow;
    /// <summary>
    /// Keeps timestamps strictly increasing even if the clock stalls or goes back: if previous is
    /// 10:00:00.0000000 and the clock reads the same time, the result is 10:00:00.0000001.
    /// </summary>
    private static DateTime Next(DateTime previous) => DateTime.UtcNow > previous ? DateTime.UtcNow : previous.AddTicks(1);
}
