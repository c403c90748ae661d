/*
 * Keeps one trader profile as indented web-style JSON in a single file, wrapped together with a
 * version number. Save validates the profile through LabQuestions.Check before writing and returns
 * the checked copy. Load returns null for a missing, unreadable or wrong-version file. Both
 * methods take the same lock, so within this instance a load never overlaps a write.
 */
using FuturesTester.Data.Storage;
using System.Text.Json;

namespace FuturesTester.Web.Lab;

/// <summary>
/// Один профиль трейдера в одном файле.
/// </summary>
public sealed class LabProfileStore
{
    private sealed record Saved(int Version, LabTraderProfile Profile);

    private const int CurrentVersion = 1;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };

    private readonly object _gate = new();
    private readonly string _path;

    public LabProfileStore(string path) =>
        _path = path;

    /// <summary>Нет файла или он битый — null.</summary>
    public LabTraderProfile? Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return null;
            try
            {
                var saved = JsonSerializer.Deserialize<Saved>(AtomicFile.ReadAllText(_path), Json);
                // Any other version, or a null profile, yields null rather than an error.
                return saved is { Version: CurrentVersion, Profile: not null } ? saved.Profile : null;
            }
            catch (Exception e) when (e is JsonException or IOException or NotSupportedException) { }
            return null;
        }
    }

    public LabTraderProfile Save(LabTraderProfile profile)
    {
        // Validation runs outside the lock, so an invalid profile throws before anything is
        // written.
        var checked_ = LabQuestions.Check(profile);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteText(_path, JsonSerializer.Serialize(new Saved(CurrentVersion, checked_), Json));
        }
        return checked_;
    }
}
