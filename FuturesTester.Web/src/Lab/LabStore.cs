using System.Text.Json;
using System.Text.Json.Serialization;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Risk;

namespace FuturesTester.Web.Lab;

/// <summary>Одно действие эфира во снимке: когда задано и что именно сделали.</summary>
public sealed record LabSavedAction(long Ms, LabAction Action);

/// <summary>
/// Снимок сессии для личного кабинета: корень (выбранная папка истории), курсор,
/// строгость, лента действий, профиль прогона и монетный счёт во времени. Файлы не
/// хранятся — восстановление переигрывает их от корня, так
/// восстановленный эфир верен изменениям файлов; всё пережитое (реплей) входит в ленту.
/// </summary>
public sealed record LabSnapshot(
    int Version,
    string Root,
    long CursorMs,
    bool StartStrict,
    IReadOnlyList<LabSavedAction> Actions,
    LabSavedRules? Profile = null,
    // Монетный счёт во времени; в файле снимка необязателен — старые
    // снимки его не несут, и загрузка тогда даёт «нет счёта».
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LabCoinAccount? Coin = null)
{
    /// <summary>
    /// Load accepts only this value; any other version loads as nothing.
    /// </summary>
    public const int CurrentVersion = 1;
}

/// <summary>
/// Правила прогона как они записаны в снимок: часы отсечения — строкой
/// HH:mm (инвариантной культурой); сумма базового счёта и лимиты — теми же числами,
/// что в <see cref="AccountProfile"/>.
/// </summary>
public sealed record LabSavedRules(
    string Name,
    decimal InitialBalance,
    decimal? DailyLossLimit,
    decimal? MaxLossAmount,
    bool TrailingMll,
    decimal? MllLockBalance,
    decimal? ProfitTarget,
    decimal? ConsistencyShare,
    int? MaxContracts,
    string? Cutoff)
{
    /// <summary>Прогон как записан в снимок — тем же числовым значением, как выбран в доске.</summary>
    public static LabSavedRules Of(AccountProfile p) => new(
        p.Name,
        p.InitialBalance,
        p.DailyLossLimit,
        p.MaxLossAmount,
        p.TrailingMll,
        p.MllLockBalance,
        p.ProfitTarget,
        p.ConsistencyShare,
        p.MaxContracts,
        // Инвариантная культура: культура текущего потока не подменит HH:mm.
        p.CutoffTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Прогон восстановлен тем, чем его записали — обратно в проверяемую форму.</summary>
    public AccountProfile ToProfile() => new(Name, InitialBalance, DailyLossLimit, MaxLossAmount,
        TrailingMll, MllLockBalance, ProfitTarget, ConsistencyShare, MaxContracts,
        Cutoff is { } c
            ? TimeOnly.ParseExact(c, "HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : null);
}

/// <summary>
/// Хранилище снимков сессий: по файлу на сессию (guid → JSON), перепись каталога,
/// загрузка выбранной. Неизвестная версия даёт «нет снимка», запись атомарна (AtomicFile).
/// </summary>
public sealed class LabStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; enums are written as names,
    /// so reordering enum members does not change what saved files mean.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private string _dir;

    public LabStore(string dir) => _dir = dir;

    /// <summary>
    /// The guid's default format gives file names that Ids parses back into the same guid.
    /// </summary>
    private string PathOf(Guid id) => System.IO.Path.Combine(_dir, $"{id}.json");

    /// <summary>Записать снимок сессии: корень, курсор, строгость и весь журнал.</summary>
    public void Save(Guid id, LabSession session)
    {
        // The folder may not exist before the first save; creating it first keeps the atomic write
        // from failing on a missing directory.
        Directory.CreateDirectory(_dir);
        var snap = session.Snapshot();
        // The file is named by the session guid, so saving the same id again replaces that
        // session's snapshot.
        AtomicFile.WriteText(PathOf(id), JsonSerializer.Serialize(snap, Json));
    }

    /// <summary>Имена сохранённых сессий (перепись каталога; битые имена файлов отбрасываются).</summary>
    public IReadOnlyList<Guid> Ids() => !Directory.Exists(_dir)
        ? Array.Empty<Guid>()
        : Directory.GetFiles(_dir, "*.json")
            .Select(f => Guid.TryParse(System.IO.Path.GetFileNameWithoutExtension(f), out var id)
                ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToArray();

    /// <summary>
    /// Снимок сессии из файла. Нет файла, не тот формат JSON (не снимок) или чужая версия —
    /// нет снимка; оборвавшийся файл (IOException) — тоже нет снимка, без броска чтения.
    /// </summary>
    public LabSnapshot? Load(Guid id)
    {
        var path = PathOf(id);
        // A missing file means no snapshot, not an error.
        if (!File.Exists(path)) return null;
        try
        {
            // Any JSON that fails to bind, an unsupported shape, a bad argument or an interrupted
            // read all end in null, so one damaged file never breaks loading the others.
            var snap = JsonSerializer.Deserialize<LabSnapshot>(AtomicFile.ReadAllText(path), Json);
            // Only the known version with a non-empty root and a present action list counts as a
            // snapshot; a file from another version, or one whose root or actions are missing,
            // loads as null rather than being replayed from a wrong root.
            return snap is { Version: LabSnapshot.CurrentVersion, Root.Length: > 0, Actions: not null }
                ? snap : null;
        }
        catch (Exception e) when (e is JsonException or IOException or NotSupportedException or System.ArgumentException)
        { return null; }
    }
}
