/*
 * Finds and empties a fixed set of shader cache folders. Candidates names each cache by id,
 * display name, folder and description. Scan walks those folders, totals sizes and file counts,
 * and keeps only folders holding at least one matching file. Clear rescans, filters by id and
 * deletes the files found, gathering bytes freed and failures into a result with a user-facing
 * message. The "temp-shader" entry alone matches only *.shadercache files in the top level of the
 * temp folder, and Scan and Clear each repeat that rule.
 */
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>
/// Compiled and pre-compiled shaders. Every GPU vendor and every store drops their own cache in a
/// different place, and a stale one is a real source of one-off stutter after a driver update.
/// Only paths that are known to be safe to throw away are on this list.
/// </summary>
public sealed record ShaderCacheEntry(string Id, string Name, string Path, long Bytes, int Files, string Detail)
{
    public string Size => CacheCleaner.HumanSize(Bytes);
    /// <summary>
    /// Scan only returns entries with at least one file, so entries it produces always report true
    /// here.
    /// </summary>
    public bool Exists => Files > 0;
}

public sealed record ShaderCacheResult(long BytesFreed, int FilesDeleted, int Skipped, string Message);

public static class ShaderCache
{
    /// <summary>
    /// These getters ask for the folder again on every access instead of storing it.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string Temp => Path.GetTempPath();

    /// <summary>
    /// The sequence is lazy: paths are resolved, and the registry read in SteamShaderPath happens,
    /// only when a caller enumerates it.
    /// </summary>
    private static IEnumerable<(string id, string name, string path, string detail)> Candidates()
    {
        yield return ("dx", "DirectX shader cache", Path.Combine(Local, "D3DSCache"),
            "Windows' own DirectX cache. Rebuilt automatically the next time a game draws anything.");
        yield return ("nv-dx", "NVIDIA DirectX cache", Path.Combine(Local, "NVIDIA", "DXCache"),
            "NVIDIA's compiled DirectX shaders. This is the one that goes stale after a driver update.");
        yield return ("nv-gl", "NVIDIA OpenGL cache", Path.Combine(Local, "NVIDIA", "GLCache"),
            "NVIDIA's OpenGL cache. Minecraft and older idTech titles live here.");
        yield return ("nv-comp", "NVIDIA compute cache", Path.Combine(Local, "NVIDIA", "ComputeCache"),
            "CUDA and compute kernels compiled by the driver.");
        yield return ("amd-dx", "AMD DirectX cache", Path.Combine(Local, "AMD", "DxCache"),
            "AMD's compiled DirectX shaders.");
        yield return ("amd-gl", "AMD OpenGL cache", Path.Combine(Local, "AMD", "GLCache"),
            "AMD's OpenGL cache.");
        yield return ("intel", "Intel shader cache", Path.Combine(Local, "Intel", "ShaderCache"),
            "Intel integrated and Arc shader cache.");
        yield return ("steam", "Steam shader cache", SteamShaderPath(),
            "Steam's pre-compiled shader depot. Steam re-downloads what it still needs.");
        yield return ("dxvk", "DXVK / Proton state cache", Path.Combine(Local, "dxvk-cache"),
            "State caches written by DXVK-based launchers.");
        yield return ("temp-shader", "Stray shader temp files", Temp,
            "Half-written shader blobs left behind by a crash. Only *.shadercache files are touched.");
    }

    private static string SteamShaderPath()
    {
        // The stored path may use forward slashes, which are turned into backslashes before the
        // subfolders are appended. A missing or blank value falls back to the folder under roaming
        // application data.
        var steam = RegistryHelper.ReadString(RegRoot.HKCU, @"Software\Valve\Steam", "SteamPath");
        return !string.IsNullOrWhiteSpace(steam)
            ? Path.Combine(steam.Replace('/', '\\'), "steamapps", "shadercache")
            : Path.Combine(Roaming, "Steam", "steamapps", "shadercache");
    }

    public static List<ShaderCacheEntry> Scan()
    {
        var found = new List<ShaderCacheEntry>();
        foreach (var (id, name, path, detail) in Candidates())
        {
            long bytes = 0;
            int files = 0;
            try
            {
                if (Directory.Exists(path))
                {
                    // This must stay in step with the pattern and option in Clear; otherwise the
                    // sizes shown would not match the files removed.
                    var pattern = id == "temp-shader" ? "*.shadercache" : "*";
                    var option = id == "temp-shader" ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
                    // EnumerateFiles is lazy, so an access error can surface partway through. The
                    // outer catch then keeps whatever was already counted, and the entry is still
                    // listed if that count is above zero. The inner catch drops single files that
                    // vanish or cannot be read.
                    foreach (var f in Directory.EnumerateFiles(path, pattern, option))
                    {
                        try { bytes += new FileInfo(f).Length; files++; } catch { }
                    }
                }
            }
            catch { }

            if (files > 0) found.Add(new ShaderCacheEntry(id, name, path, bytes, files, detail));
        }
        return found;
    }

    /// <summary>Empties the given caches. The caches rebuild on their own; nothing is uninstalled.</summary>
    public static ShaderCacheResult Clear(IEnumerable<string>? ids = null)
    {
        // Null means every found cache, while an empty collection gives an empty set and clears
        // nothing. Ids compare case-insensitively, and ids that Scan did not find are ignored.
        var selected = ids?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        long freed = 0;
        int deleted = 0, skipped = 0;

        // Rescanning means only caches that hold files at this moment are visited.
        foreach (var entry in Scan())
        {
            if (selected != null && !selected.Contains(entry.Id)) continue;

            var pattern = entry.Id == "temp-shader" ? "*.shadercache" : "*";
            var option  = entry.Id == "temp-shader" ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
            IEnumerable<string> files;
            // The list is materialised first, so the deletions below don't run while the directory
            // is still being enumerated. A failure here skips that whole cache.
            try { files = Directory.EnumerateFiles(entry.Path, pattern, option).ToList(); }
            catch { continue; }

            foreach (var file in files)
            {
                try
                {
                    // Length is read before the delete, since it can't be read afterwards. A
                    // failed read or delete counts as skipped and adds nothing to freed. Only
                    // files are removed; the folders stay.
                    var size = new FileInfo(file).Length;
                    File.Delete(file);
                    freed += size;
                    deleted++;
                }
                catch { skipped++; }
            }
        }

        var msg = deleted == 0
            ? "Nothing to clear — the shader caches are already empty."
            : $"Cleared {deleted} file(s), {CacheCleaner.HumanSize(freed)}. " +
              $"The next session recompiles them, so expect one slower first match.";
        // The skipped note is appended to whichever message was chosen above.
        if (skipped > 0) msg += $" {skipped} file(s) were in use and left alone.";

        return new ShaderCacheResult(freed, deleted, skipped, msg);
    }
}
