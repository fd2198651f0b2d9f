using System.Text.Json;
using Quarinix.Core.Games;
using Quarinix.Core.Tweaks;

namespace Quarinix.Core.Tools;

/// <summary>
/// The tweak recipe for one game (or emulator), persisted per title.
/// </summary>
public sealed record GameProfile(
    string GameId,
    string GameName,
    BoostProfile Profile,
    bool AutoBoost,
    bool BoostPriority,
    bool FreeMemoryFirst,
    List<string> ExtraTweakIds,
    List<string> SkipTweakIds,
    DateTime UpdatedAt)
{
    public static GameProfile Default(GameInfo game) => new(
        game.Id, game.Name, BoostProfile.Balanced, true, true, false,
        new List<string>(), new List<string>(), DateTime.Now);
}

public static class GameProfileStore
{
    /// <summary>
    /// Enums such as BoostProfile are written by name rather than number, and property names match
    /// in any case when read back.
    /// </summary>
    private static readonly JsonSerializerOptions J = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private static string FilePath => Path.Combine(AppPaths.UserData, "game-profiles.json");

    public static Dictionary<string, GameProfile> LoadAll(bool forWrite = false)
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return new();
            // Any read or parse failure gives an empty set, except for Save, which must not write
            // that empty set over every other game's profile.
            return JsonSerializer.Deserialize<Dictionary<string, GameProfile>>(System.IO.File.ReadAllText(FilePath), J) ?? new();
        }
        catch when (!forWrite) { return new(); }
    }

    /// <summary>
    /// Reads the file on every call. An unknown game gets defaults, which are not stored until
    /// saved.
    /// </summary>
    public static GameProfile For(GameInfo game)
        => LoadAll().TryGetValue(game.Id, out var p) ? p : GameProfile.Default(game);

    public static bool IsConfigured(string gameId) => LoadAll().ContainsKey(gameId);

    /// <summary>Persists the profile and returns what was actually stored; a failed read or write throws.</summary>
    public static GameProfile Save(GameProfile profile)
    {
        var all = LoadAll(forWrite: true);
        var stamped = profile with { UpdatedAt = DateTime.Now };
        all[profile.GameId] = stamped;
        System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(all, J));
        return stamped;
    }

    public static bool Forget(string gameId)
    {
        var all = LoadAll();
        if (!all.Remove(gameId)) return false;
        // Returns false when the write fails, even though the entry existed.
        try { System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(all, J)); }
        catch { return false; }
        return true;
    }
}
