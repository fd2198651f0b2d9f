/*
 * Keeps one indented JSON file per tweak id in a directory that the constructor creates,
 * AppPaths.State by default. Saves write a .tmp file and then move it over the target, and loads
 * return null for a missing or unreadable file.
 */
using System.Text.Json;

namespace Quarinix.Core.State;

public sealed class SnapshotStore : ISnapshotStore
{
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _dir;
    public SnapshotStore(string? dir = null) { _dir = dir ?? AppPaths.State; Directory.CreateDirectory(_dir); }
    private string PathFor(string id) => Path.Combine(_dir, Sanitize(id) + ".json");
    public async Task SaveAsync<T>(string tweakId, T data) where T : class
    {
        var tmp = PathFor(tweakId) + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(data, J));
        // The target is replaced only after the full text has been written.
        File.Move(tmp, PathFor(tweakId), overwrite: true);
    }
    public async Task<T?> LoadAsync<T>(string tweakId) where T : class
    {
        var p = PathFor(tweakId);
        if (!File.Exists(p)) return null;
        // Bad JSON or a read error gives null, just as a missing file does.
        try { return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(p), J); }
        catch { return null; }
    }
    public bool Has(string tweakId) => File.Exists(PathFor(tweakId));
    public void Clear(string tweakId) { try { File.Delete(PathFor(tweakId)); } catch { } }
    public IReadOnlyList<string> Ids()
    {
        try
        {
            // Returns sanitized file names, which can differ from the ids passed to SaveAsync.
            return Directory.GetFiles(_dir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => s!)
                .OrderBy(s => s)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }
    /// <summary>
    /// Any other character becomes '_', so the ids 'a.b' and 'a_b' share one file.
    /// </summary>
    private static string Sanitize(string id) => new(id.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
}
