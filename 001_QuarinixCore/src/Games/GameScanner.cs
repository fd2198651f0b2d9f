using System.Text.Json;
using System.Text.RegularExpressions;
using Quarinix.Core.Win;

namespace Quarinix.Core.Games;

/// <summary>
/// Game discovery for the per-game FPS cap. For each store we resolve the install dir and then pick the game's actual
/// executable out of it — a store's "launch" entry is often a wrapper/launcher rather than the game process
/// (Fortnite ships `FortniteLauncher.exe`; the real one is `FortniteClient-Win64-Shipping.exe`).
/// </summary>
public static class GameScanner
{
    /// <summary>Everything we can detect, one entry per distinct exe (duplicate Steam installs collapsed).</summary>
    public static List<GameInfo> ScanAll()
    {
        var all = new List<GameInfo>();
        // Each store is scanned under its own catch, so a throw while scanning one store doesn't
        // stop the others.
        try { all.AddRange(ScanSteam()); } catch { }
        try { all.AddRange(ScanEpic()); } catch { }
        try { all.AddRange(ScanRiot()); } catch { }
        // Entries are deduplicated by exe path, case-insensitively, and the first one wins, so
        // Steam beats Epic beats Riot for the same file. The result is then sorted by display
        // name.
        return all.Where(g => g.Exists)
                  .GroupBy(g => g.ExePath, StringComparer.OrdinalIgnoreCase)
                  .Select(g => g.First())
                  .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                  .ToList();
    }

    // ---------------------------------------------------------------- Steam

    public static IEnumerable<GameInfo> ScanSteam()
    {
        foreach (var steam in SteamLibraries())
        {
            var steamapps = Path.Combine(steam, "steamapps");
            if (!Directory.Exists(steamapps)) continue;
            foreach (var acf in SafeFiles(steamapps, "appmanifest_*.acf"))
            {
                string txt;
                try { txt = File.ReadAllText(acf); } catch { continue; }
                var appid = Field(txt, "appid");
                var name = Field(txt, "name");
                var installdir = Field(txt, "installdir");
                // A manifest without installdir is skipped. The display name falls back to
                // installdir when "name" is absent.
                if (string.IsNullOrEmpty(installdir)) continue;
                var dir = Path.Combine(steamapps, "common", installdir);
                if (!Directory.Exists(dir)) continue;
                // The app-id map is tried first. If that exe isn't found under the install dir,
                // the heuristic picker runs instead.
                var exe = (appid is not null && KnownSteamExes.TryGetValue(appid, out var known) ? FindNamed(dir, known) : null)
                          ?? PickExe(dir, name ?? installdir);
                if (exe is not null)
                    yield return new GameInfo("steam-" + appid, name ?? installdir, exe, GameStore.Steam, appid);
            }
        }
    }

    private static IEnumerable<string> SteamLibraries()
    {
        var roots = new List<string>();
        var reg = RegistryHelper.ReadString(RegRoot.HKCU, @"Software\Valve\Steam", "SteamPath")
               ?? RegistryHelper.ReadString(RegRoot.HKLM, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        // The HKCU value is stored with forward slashes, so they are normalised to backslashes.
        if (!string.IsNullOrWhiteSpace(reg)) roots.Add(reg.Replace('/', '\\'));
        // Default install roots are probed too. Duplicates of the registry path are removed
        // case-insensitively.
        roots.Add(@"C:\Program Files (x86)\Steam");
        roots.Add(@"C:\Program Files\Steam");
        var all = new List<string>();
        foreach (var r in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(r)) all.Add(r);
            var vdf = Path.Combine(r, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;
            try
            {
                // libraryfolders.vdf stores escaped backslashes, so "D:\\SteamLibrary" becomes
                // D:\SteamLibrary.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s*""([^""]+)"""))
                    all.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }
            catch { }
        }
        // Each existing root is listed as a library itself, plus every library folder it names.
        // Only directories that exist are returned.
        return all.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists);
    }

    /// <summary>Value of a quoted key in a VDF/ACF text blob (first match, case-insensitive).</summary>
    private static string? Field(string acf, string key)
    {
        // The captured value may be empty. Only the first occurrence of the key in the text is
        // used.
        var m = Regex.Match(acf, "\"" + key + "\"\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    // ----------------------------------------------------------------- Epic

    public static IEnumerable<GameInfo> ScanEpic()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                               "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(dir)) yield break;
        foreach (var item in SafeFiles(dir, "*.item"))
        {
            GameInfo? g = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(item));
                var root = doc.RootElement;
                var display = Str(root, "DisplayName");
                var install = Str(root, "InstallLocation");
                var launch = Str(root, "LaunchExecutable");      // e.g. "FortniteGame/Binaries/Win64/FortniteLauncher.exe"
                var appName = Str(root, "AppName");
                // A `continue` here skips this manifest only.
                if (string.IsNullOrEmpty(install) || string.IsNullOrEmpty(display)) continue;
                // Prefer LaunchExecutable only when it isn't a launcher; otherwise pick by exe quality.
                string? exe = string.IsNullOrEmpty(launch)
                    ? PickExe(install, display)
                    : Path.Combine(install, launch.Replace('/', '\\'));
                // When the chosen file name contains "launcher", the install dir is rescored, for
                // example turning FortniteLauncher.exe into FortniteClient-Win64-Shipping.exe. The
                // launcher is kept only if scoring finds nothing.
                if (exe is not null && Path.GetFileName(exe).Contains("launcher", StringComparison.OrdinalIgnoreCase))
                    exe = PickExe(install, display) ?? exe;
                // The path built from LaunchExecutable is not checked until this point.
                if (exe is not null && File.Exists(exe))
                    g = new GameInfo("epic-" + appName, display, exe, GameStore.Epic, appName);
            }
            catch { }
            // The entry is yielded outside the try because C# forbids `yield return` inside a try
            // block that has a catch.
            if (g is not null) yield return g;
        }
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ----------------------------------------------------------------- Riot

    /// <summary>
    /// Only the actual game exes are listed, not Riot's launcher binaries.
    /// </summary>
    public static IEnumerable<GameInfo> ScanRiot()
    {
        // (name, relative path to the GAME exe — not the launcher)
        var known = new[]
        {
            ("VALORANT",        @"VALORANT\live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe"),
            ("League of Legends", @"League of Legends\Game\League of Legends.exe"),
        };
        // Every ready drive's root is checked for a "Riot Games" folder. Copies on two drives give
        // two entries with the same id but different paths.
        foreach (var drive in Drives())
        {
            var riot = Path.Combine(drive, "Riot Games");
            if (!Directory.Exists(riot)) continue;
            foreach (var (name, rel) in known)
            {
                var exe = Path.Combine(riot, rel);
                if (File.Exists(exe))
                    yield return new GameInfo("riot-" + name.ToLowerInvariant().Replace(' ', '-'), name, exe, GameStore.Riot);
            }
        }
    }

    private static IEnumerable<string> Drives()
    {
        foreach (var d in DriveInfo.GetDrives())
        {
            // Reading IsReady can throw for some drives, and such a drive is treated as not ready.
            bool ready; try { ready = d.IsReady; } catch { ready = false; }
            if (ready) yield return d.RootDirectory.FullName;
        }
    }

    // ------------------------------------------------------------ exe picking

    /// <summary>Non-game executables: launchers, handlers, anti-cheat, installers, redists.</summary>
    private static readonly string[] ExeBlacklist = new[]
    {
        "unitycrashhandler", "crashreport", "crashhandler", "unrealcefsubprocess", "easyanticheat", "battleye",
        "be_service", "vcredist", "dxsetup", "dotnetfx", "uninstall", "setup", "installer", "launcher_",
        "epicwebhelper", "redist", "-shipping-cmd", "crashpad", "vc_redist", "oalinst", "directx", "vconsole",
        "console", "bsdiff", "steamerrorreporter", "bootstrapper", "updater", "helper", "webhelper", "-service",
        "svc", "diag", "reporter", "benchmark", "editor", "devenv", "shadercompiler", "shadercache",
    };

    /// <summary>
    /// Hand-curated main-exe names for big titles whose install folder has no single recognizable game exe (CS2 folder is
    /// `Counter-Strike Global Offensive` but the process is cs2.exe). Consulted first; falls back to `PickExe`.
    /// App-id keyed so it's exact and rename-proof.
    /// </summary>
    private static readonly Dictionary<string, string> KnownSteamExes = new()
    {
        ["730"]     = "cs2.exe",           // Counter-Strike 2
        ["570"]     = "dota2.exe",         // Dota 2
        ["578080"]  = "TslGame.exe",       // PUBG
        ["1172470"] = "r5apex.exe",        // Apex Legends
        ["271590"]  = "GTA5.exe",          // GTA V
        ["252490"]  = "RustClient.exe",    // Rust
        ["359550"]  = "RainbowSix.exe",    // Rainbow Six Siege
        ["1085660"] = "Destiny2.exe",      // Destiny 2
        ["1938090"] = "cod.exe",           // Call of Duty
        ["230410"]  = "Warframe.x64.exe",  // Warframe
        ["440"]     = "hl2.exe",           // Team Fortress 2
        ["1245620"] = "eldenring.exe",     // Elden Ring
        ["236390"]  = "WarThunder.exe",    // War Thunder
        ["2073850"] = "THE FINALS.exe",    // The Finals
        ["1517290"] = "Battlefield2042.exe", // Battlefield 2042
    };

    /// <summary>Exact-name lookup for the known map above.</summary>
    private static string? FindNamed(string dir, string exeName)
    {
        try
        {
            // The name is matched exactly but case-insensitively, up to 5 levels deep. The first
            // hit in enumeration order is returned.
            return Directory.EnumerateFiles(dir, exeName, new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 5,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive,
            }).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Pick the game's main executable from an install dir: recurse a few levels, drop known non-game exes, then score
    /// (name token matches the game/folder, "-Shipping", under Binaries\Win64, big) and take the best.
    /// </summary>
    public static string? PickExe(string dir, string gameName)
    {
        var cands = new List<FileInfo>();
        try
        {
            foreach (var p in Directory.EnumerateFiles(dir, "*.exe", SmallScan))
            {
                var lower = Path.GetFileName(p).ToLowerInvariant();
                // The blacklist is a substring test on the lowercased file name. A broad token
                // like "setup" or "helper" drops any exe that contains it.
                if (ExeBlacklist.Any(b => lower.Contains(b))) continue;
                try { cands.Add(new FileInfo(p)); } catch { }
                // The check runs after adding, so at most 401 candidates are collected.
                if (cands.Count > 400) break;       // no jumbo enumeration
            }
        }
        catch { }
        if (cands.Count == 0) return null;

        var slug = Slug(gameName);
        // The highest score wins, and a tie goes to the larger file.
        return cands.OrderByDescending(f => Score(f, slug))
                    .ThenByDescending(f => f.Length)
                    .First().FullName;
    }

    private static int Score(FileInfo f, string slug)
    {
        // Worked score for FortniteClient-Win64-Shipping.exe with game "Fortnite" under
        // Binaries\Win64: shipping +40, contains "fortnite" +30, path +15, and over 20 MiB +10,
        // giving 95.
        var stem = Slug(Path.GetFileNameWithoutExtension(f.Name));
        var s = 0;
        if (stem.Contains("shipping")) s += 40;
        // The slug must be at least 3 characters, so very short names don't match every exe.
        if (slug.Length > 2 && stem.Contains(slug)) s += 30;
        // This reverse match needs a stem of at least 4 characters. For example, "apex" inside the
        // slug "apexlegends" earns +20.
        if (slug.Length > 2 && slug.Contains(stem) && stem.Length > 3) s += 20;
        var p = f.FullName.ToLowerInvariant();
        if (p.Contains(@"\binaries\win64\") || p.Contains(@"\bin\win64\")) s += 15;
        // Redist and tool folders get a heavy penalty, which outweighs a name match.
        if (p.Contains(@"\tools\") || p.Contains(@"\redist") || p.Contains(@"\_commonredist")) s -= 50;
        if (f.Length > 20 * 1024 * 1024) s += 10;          // big = plausibly the real game exe
        if (stem.Contains("server") || stem.Contains("editor") || stem.Contains("tool")) s -= 40;
        return s;
    }

    /// <summary>
    /// Only letters and digits are kept, lowercased, so "THE FINALS" becomes "thefinals".
    /// </summary>
    private static string Slug(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A new options object is built on each access. It is capped at depth 4, one level shallower
    /// than FindNamed.
    /// </summary>
    private static EnumerationOptions SmallScan => new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 4,                       // cap the walk
        IgnoreInaccessible = true,
    };

    /// <summary>Enumerate files of a pattern, returning nothing if the directory can't be listed.</summary>
    private static IEnumerable<string> SafeFiles(string dir, string pattern)
    {
        // The search is non-recursive and lists only this directory.
        try { return Directory.EnumerateFiles(dir, pattern); }
        catch { return Array.Empty<string>(); }
    }
}
