/*
 * Memory figures in megabytes from one sample, and the outcome of a memory command with the
 * megabytes it freed.
 */
namespace Quarinix.Core.Tools;

public sealed record MemorySnapshot(long TotalMb, long AvailableMb, long CommittedMb, long CommitLimitMb, long CachedMb)
{
    public long UsedMb => TotalMb - AvailableMb;
    /// <summary>
    /// A zero total gives 0 rather than dividing; 8192 total with 2048 available gives 75.
    /// </summary>
    public double UsedPercent => TotalMb > 0 ? (double)UsedMb / TotalMb * 100 : 0;
    public double CommitPercent => CommitLimitMb > 0 ? (double)CommittedMb / CommitLimitMb * 100 : 0;
}

public sealed record MemoryAction(string Id, bool Ok, long FreedMb, string Message);
