namespace Quarinix.Core.Tools;

/// <summary>
/// What gameplay-irrelevant cruft the PC has stockpiled, and an honest way to remove
/// the bits that are safe to remove.
///
/// The whole point of this tool is that you can <em>trust</em> it with delete
/// buttons. Everything here is regenerable: shader caches rebuild on the next game
/// launch (a little slower, once), temp folders are scratch space by definition,
/// crash dumps and prefetch rebuild themselves. Nothing that holds a login, a
/// save, a document or a game's installed files is ever a candidate. The target
/// list is a closed, reviewable set — there is no "delete arbitrary path".
///
/// Locked files (a cache the driver is actively writing) are skipped, not fought;
/// the count of skipped files is reported rather than silently pretended away.
/// </summary>
public static class CacheCleaner
{
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string WinDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>The closed set of things this tool is willing to touch.</summary>
    public static IReadOnlyList<CacheTarget> Targets =>
    [
        new("shader-dx", "DirectX shader cache",
            "Compiled shaders for DirectX games. A stale cache after a driver update is a classic cause of stutter in the first few minutes of play.",
            [Path.Combine(Local, "D3DSCache")],
            NeedsAdmin: false),

        new("shader-nvidia", "NVIDIA shader cache",
            "The driver's own compiled-shader store. Rebuilds itself the next time you launch a game.",
            [Path.Combine(Local, "NVIDIA", "DXCache"),
             Path.Combine(Local, "NVIDIA", "GLCache"),
             Path.Combine(Local, "NVIDIA Corporation", "NV_Cache")],
            NeedsAdmin: false),

        new("shader-amd", "AMD shader cache",
            "Same idea as the NVIDIA cache, for Radeon drivers.",
            [Path.Combine(Local, "AMD", "DxCache"),
             Path.Combine(Local, "AMD", "DxcCache"),
             Path.Combine(Local, "AMD", "GLCache")],
            NeedsAdmin: false),

        new("temp-user", "Temporary files",
            "Your user temp folder. Installers and games leave a surprising amount behind here.",
            [Path.GetTempPath()],
            NeedsAdmin: false),

        new("temp-windows", "Windows temporary files",
            "The machine-wide temp folder.",
            [Path.Combine(WinDir, "Temp")],
            NeedsAdmin: true),

        new("crash-dumps", "Crash dumps",
            "Memory dumps left behind by apps that crashed. Each one can be hundreds of megabytes.",
            [Path.Combine(Local, "CrashDumps")],
            NeedsAdmin: false),

        new("prefetch", "Prefetch data",
            "Windows' launch-prediction data. It rebuilds within a few launches; clearing it can help after uninstalling a lot of software.",
            [Path.Combine(WinDir, "Prefetch")],
            NeedsAdmin: true),
    ];

    public static List<CacheScan> Scan()
    {
        var list = new List<CacheScan>();
        foreach (var t in Targets)
        {
            long bytes = 0;
            int files = 0;
            foreach (var dir in t.Paths)
            {
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (var f in Directory.EnumerateFiles(dir, "*", new EnumerationOptions
                             { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                    {
                        // A file that is locked or gone between enumeration and the size read is
                        // left out of both bytes and files.
                        try { bytes += new FileInfo(f).Length; files++; }
                        catch { /* in use */ }
                        // This counter runs across all of a target's folders, but the break only
                        // leaves the current folder. The next folder adds one file and stops, so
                        // the totals are partial once the limit is passed.
                        if (files > 200_000) break; // pathological guard, not a real cap
                    }
                }
                catch { /* unreadable folder */ }
            }
            // A target whose folders are all missing still gets a zero entry, so every target
            // appears.
            list.Add(new CacheScan(t, bytes, files));
        }
        return list;
    }

    /// <summary>
    /// Deletes what it can from the chosen targets. Files that are in use are left
    /// alone and counted; they'll go on a later pass once the driver/builder releases them.
    /// </summary>
    public static List<CleanResult> Clean(IEnumerable<string> targetIds)
    {
        // Ids match case-insensitively, duplicates collapse and unknown ids are ignored. Results
        // follow the order of Targets, not the order of the request.
        var wanted = new HashSet<string>(targetIds, StringComparer.OrdinalIgnoreCase);
        var results = new List<CleanResult>();

        foreach (var t in Targets.Where(t => wanted.Contains(t.Id)))
        {
            long freed = 0;
            int removed = 0, skipped = 0;

            foreach (var dir in t.Paths)
            {
                if (!Directory.Exists(dir)) continue;

                foreach (var f in SafeFiles(dir))
                {
                    try
                    {
                        // The size is read before the delete because it can't be read afterwards.
                        // If the delete throws, freed is unchanged and the file counts as skipped.
                        var size = new FileInfo(f).Length;
                        File.Delete(f);
                        freed += size;
                        removed++;
                    }
                    catch { skipped++; }   // held open by a process — leave it
                }

                // Drop the now-empty shells, deepest first.
                foreach (var d in SafeDirs(dir))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(d).Any())
                            Directory.Delete(d);
                    }
                    catch { /* something still inside */ }
                }
            }

            results.Add(new CleanResult(t.Id, freed, removed, skipped));
        }
        return results;
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        try
        {
            // ToList reads the whole listing inside this try, before any delete. A lazy sequence
            // would throw in the caller's loop, where nothing catches it, and would be walking
            // folders while they change.
            return Directory.EnumerateFiles(dir, "*", new EnumerationOptions
            { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try
        {
            return Directory.EnumerateDirectories(dir, "*", new EnumerationOptions
            { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .OrderByDescending(d => d.Length)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Units are powers of 1024: 1,572,864 gives "1.5 MB" and 1023 gives "1023 B". The decimal
    /// separator follows the current culture.
    /// </summary>
    public static string HumanSize(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0.0} KB",
        _ => $"{bytes} B",
    };
}
