/*
 * Records for cleanup targets, per-target scan totals and per-target deletion results; sizes are
 * shown as text through CacheCleaner.HumanSize.
 */
namespace Quarinix.Core.Tools;

/// <summary>A place gaming leaves disposable data behind.</summary>
public sealed record CacheTarget(string Id, string Name, string Description, IReadOnlyList<string> Paths, bool NeedsAdmin = false);

public sealed record CacheScan(CacheTarget Target, long Bytes, int Files)
{
    public string Size => CacheCleaner.HumanSize(Bytes);
}

/// <summary>
/// Skipped counts files whose size lookup or deletion threw during Clean.
/// </summary>
public sealed record CleanResult(string Id, long BytesFreed, int FilesDeleted, int Skipped)
{
    public string Freed => CacheCleaner.HumanSize(BytesFreed);
}
