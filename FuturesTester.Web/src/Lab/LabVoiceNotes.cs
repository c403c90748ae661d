using System.Text.Json;
using System.Text.RegularExpressions;
using FuturesTester.Data.Storage;

namespace FuturesTester.Web.Lab;

/// <summary>
/// Голосовые заметки скальпера к единице разбора (к ментору / дню / входу): записанное с микрофона
/// и расшифрованное. Храним аудио в WAV и расшифровку; аудиофайл удаляем
/// вместе с заметкой.
/// </summary>
public sealed class LabVoiceNotes(string dir)
{
    /// <summary>Предельная длина текста заметки.</summary>
    public const int MaxText = 30000;
    /// <summary>Допустимая форма ключа заметки: латиница, цифры, «/», «_», «-», до 160 знаков.</summary>
    static readonly Regex KeyShape = new("^[A-Za-z0-9/_\\-]{1,160}$");

    readonly object _lock = new();

    string Index => Path.Combine(dir, "vnotes.json");

    /// <summary>Проверить форму ключа заметки.</summary>
    public static string CheckKey(string? key)
    {
        if (key == null || !KeyShape.IsMatch(key))
            throw new LabTradingException("Неверный ключ заметки");
        return key;
    }

    List<LabVoiceNote> Load()
    {
        if (!File.Exists(Index)) return new List<LabVoiceNote>();
        try
        {
            // A null JSON document reads as an empty list; malformed JSON is reported with the
            // index path instead of the raw parser error.
            return JsonSerializer.Deserialize<List<LabVoiceNote>>(AtomicFile.ReadAllText(Index)) ?? new List<LabVoiceNote>();
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Файл голосовых заметок повреждён ({Index}): {ex.Message}");
        }
    }

    void Save(List<LabVoiceNote> notes)
    {
        Directory.CreateDirectory(dir);
        AtomicFile.WriteText(Index, JsonSerializer.Serialize(notes));
    }

    /// <summary>Заметки к единице разбора, по порядку записи.</summary>
    public IReadOnlyList<LabVoiceNote> For(string key)
    {
        CheckKey(key);
        // Ids sort into recording order because they are taken from the clock when the note is
        // added.
        lock (_lock) return Load().Where(n => n.Key == key).OrderBy(n => n.Id).ToList();
    }

    /// <summary>Сохранить записанное и расшифровать. Если расшифровать не вышло — заметку не сохраняем: пустая в разборе бесполезна.</summary>
    public async Task<LabVoiceNote> Add(string key, byte[] audio, string? hint, CancellationToken ct)
    {
        CheckKey(key);
        // Переупаковываем записанное в WAV перед расшифровкой.
        var wav = await Dictation.ToWav(audio, ct);
        long id;
        // Ids grow with the clock but always stay above the largest stored id, so two notes added
        // in the same millisecond still get distinct ids and For keeps recording order.
        lock (_lock) id = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Load().Select(n => n.Id + 1).DefaultIfEmpty(0).Max());

        Directory.CreateDirectory(dir);
        var name = $"{id}.wav";
        var path = Path.Combine(dir, name);
        // The file is written outside the lock; uniqueness rests on the id chosen above, not on
        // the lock.
        await File.WriteAllBytesAsync(path, wav, ct);
        string text;
        // If transcription fails or is cancelled, the WAV just written is removed and the error
        // passes on, so no audio file is left without an index entry.
        try { text = await Dictation.TranscribeWav(path, hint, ct); }
        catch { File.Delete(path); throw; }

        var note = new LabVoiceNote(id, key, name, text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The index is reloaded under the lock rather than reusing the earlier read, because other
        // adds may have saved while transcription ran outside it.
        lock (_lock)
        {
            var all = Load(); all.Add(note); Save(all);
        }
        return note;
    }

    /// <summary>Поправить расшифровку. Только текст; аудио и привязка не меняются.</summary>
    public LabVoiceNote SetText(long id, string? text)
    {
        // Null becomes an empty text, and the length limit applies after trimming.
        var value = (text ?? "").Trim();
        if (value.Length > MaxText) throw new LabTradingException($"Текст заметки — не длиннее {MaxText} знаков");
        lock (_lock)
        {
            var all = Load();
            var i = all.FindIndex(n => n.Id == id);
            if (i < 0) throw new LabTradingException("Такой заметки нет");
            all[i] = all[i] with { Text = value };
            Save(all);
            return all[i];
        }
    }

    /// <summary>Удалить заметку и её аудио.</summary>
    public void Delete(long id)
    {
        lock (_lock)
        {
            var all = Load();
            var note = all.FirstOrDefault(n => n.Id == id) ?? throw new LabTradingException("Такой заметки нет");
            // Only the file-name part of the stored name is used, so the path always stays inside
            // the notes directory.
            var file = Path.Combine(dir, Path.GetFileName(note.Name));
            // The audio is removed before the index is saved; a missing file is not an error.
            if (File.Exists(file)) File.Delete(file);
            all.Remove(note);
            Save(all);
        }
    }

    /// <summary>Путь к аудиофайлу записи; null — нет такой записи или файл пропал с диска.</summary>
    public string? AudioPath(long id)
    {
        LabVoiceNote? note;
        lock (_lock) note = Load().FirstOrDefault(n => n.Id == id);
        var file = note == null ? null : Path.Combine(dir, Path.GetFileName(note.Name));
        return file != null && File.Exists(file) ? file : null;
    }
}
