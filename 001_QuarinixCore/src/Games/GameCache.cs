using System.Text.Json;

namespace Quarinix.Core.Games;

/// <summary>
/// Disk-persisted detected-games list, so lookups are instant. Rescan explicitly, when you install a new game.
/// </summary>
public static class GameCache
{
    /// <summary>
    /// The cache file lives in the shared ProgramData folder, so every user on the machine reads
    /// and writes the same list.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.ProgramData, "games.json");
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private sealed record CacheFile(DateTime ScannedAt, List<GameInfo> Games);

    /// <summary>Cached list if present, fresh (&lt; maxAge) and non-empty; otherwise rescan + save.</summary>
    public static List<GameInfo> Get(bool forceRescan = false, TimeSpan? maxAge = null)
    {
        var age = maxAge ?? TimeSpan.FromDays(1);
        if (!forceRescan)
        {
            var cf = Read();
            // Freshness is measured in local time against the saved timestamp. With no maxAge
            // given, entries are trusted for one day.
            if (cf is not null && DateTime.Now - cf.ScannedAt < age)
            {
                // Entries whose exe has since disappeared are dropped. If none are left, this
                // counts as a miss and falls through to a full rescan, so an empty cached list
                // never blocks scanning.
                var live = cf.Games.Where(g => g.Exists).ToList();
                if (live.Count > 0) return live;
            }
        }
        // A rescan cannot find games added by hand, so those whose exe still exists are kept.
        var manual = Read()?.Games.Where(g => g.Store == GameStore.Manual && g.Exists).ToList() ?? new List<GameInfo>();
        var games = manual.Concat(GameScanner.ScanAll().Where(s => !manual.Any(m => string.Equals(m.ExePath, s.ExePath, StringComparison.OrdinalIgnoreCase)))).ToList();
        Write(new CacheFile(DateTime.Now, games));
        return games;
    }

    /// <summary>Add a manually-picked .exe as a game (merged into the cache). Returns null if it isn't a valid .exe.</summary>
    public static GameInfo? AddManual(string exePath)
    {
        exePath = (exePath ?? "").Trim().Trim('"');
        if (!File.Exists(exePath) || !exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        var name = Path.GetFileNameWithoutExtension(exePath);
        var g = new GameInfo("manual-" + name.ToLowerInvariant(), name, exePath, GameStore.Manual);
        // An existing cache keeps its ScannedAt, so adding a game by hand does not make the list
        // count as fresher.
        var cache = Read() ?? new CacheFile(DateTime.Now, new List<GameInfo>());
        // Any earlier entry for the same path, compared case-insensitively, is replaced. The
        // manual entry goes first, so Find's first-hit rules prefer it.
        var list = cache.Games.Where(x => !string.Equals(x.ExePath, exePath, StringComparison.OrdinalIgnoreCase)).ToList();
        list.Insert(0, g);
        Write(cache with { Games = list });
        return g;
    }

    /// <summary>Resolve a game argument: id, exe name, or name fragment.</summary>
    public static GameInfo? Find(string needle, IReadOnlyList<GameInfo>? games = null)
    {
        if (string.IsNullOrWhiteSpace(needle)) return null;
        var list = games ?? Get();
        // Matching runs in three passes: exact id, then exact exe file name, then a substring of
        // the display name. Within each pass, list order decides, so "cs2.exe" resolves by ExeName
        // before any name-fragment match.
        return list.FirstOrDefault(g => g.Id.Equals(needle, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(g => g.ExeName.Equals(needle, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(g => g.Name.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as no cache, and write failures are ignored,
    /// so callers never see an I/O exception from here.
    /// </summary>
    private static CacheFile? Read()
    { try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(FilePath), J) : null; } catch { return null; } }
    private static void Write(CacheFile c)
    { try { File.WriteAllText(FilePath, JsonSerializer.Serialize(c, J)); } catch { } }
}
