using System.Diagnostics;
using System.Runtime.InteropServices;
using Quarinix.Core.Hardware;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>Clear Windows' file cache — the memory that looks used but isn't.</summary>
/// <remarks>
/// This calls NtSetSystemInformation with SystemMemoryListInformation, the same lists the
/// operating system trims on its own under memory pressure.
///
/// What it does NOT free: memory actually held by a program. If an application really is using
/// the memory, purging the cache only forces Windows to re-read it off the disk, and you will get
/// it straight back, slower. The users saying "my RAM is gone" are almost always looking at gigs
/// of standby cache, which is cheap, reclaimable, and worth knowing about.
/// </remarks>
public static class MemoryManager
{
    // NtSetSystemInformation classes.
    private const int SystemMemoryListInformation = 80;
    /// <summary>
    /// All three commands go through the one SystemMemoryListInformation class; RunCommand passes
    /// the chosen value by reference as a 4-byte int.
    /// </summary>
    private const int MemoryEmptyWorkingSets = 2;
    private const int MemoryFlushModifiedList = 3;
    private const int MemoryPurgeStandbyList = 4;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    private const uint TOKEN_QUERY = 0x8;
    private const uint SE_PRIVILEGE_ENABLED = 0x2;

    /// <summary>
    /// Field order and widths must match the native PERFORMANCE_INFORMATION layout, and cb must
    /// hold the struct size. nint keeps the SIZE_T fields pointer-sized on both 32- and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        public nint CommitTotal;   // pages
        public nint CommitLimit;
        public nint CommitPeak;
        public nint PhysicalTotal;
        public nint PhysicalAvailable;
        public nint SystemCache;
        public nint KernelTotal;
        public nint KernelPaged;
        public nint KernelNonpaged;
        public nint PageSize;      // bytes
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION info, uint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID { public uint Low; public int High; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public LUID Luid; public uint Attributes; }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TOKEN_PRIVILEGES newState, uint bufferLength, nint previous, nint returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);

    private static bool EnablePrivilege(string name)
    {
        // The token is opened with only the rights needed to query and adjust privileges. From the
        // try below onward, every return path closes it in the finally.
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            return false;
        }

        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid))
            {
                return false;
            }

            var privileges = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = SE_PRIVILEGE_ENABLED,
            };

            // A zero buffer length and null pointers mean the previous privilege state is not
            // captured.
            if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
            {
                return false;
            }

            // AdjustTokenPrivileges returns TRUE even if it could not grant everything;
            // the thing to check is whether the privilege is actually held.
            return Marshal.GetLastWin32Error() == 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    public static MemorySnapshot Sample()
    {
        var summary = SystemInfo.Get();

        long committed = 0, commitLimit = 0, systemCache = 0;
        // If GetPerformanceInfo fails, committed, limit and cache stay 0, while the RAM figures
        // still come from SystemInfo. Multiplying by the page size before dividing keeps whole
        // bytes: 262,144 pages × 4,096 / 1,048,576 = 1,024 MB.
        if (GetPerformanceInfo(out var info, (uint)Marshal.SizeOf<PERFORMANCE_INFORMATION>()))
        {
            var pageSize = (long)info.PageSize;
            committed = (long)info.CommitTotal * pageSize / (1024 * 1024);
            commitLimit = (long)info.CommitLimit * pageSize / (1024 * 1024);
            systemCache = (long)info.SystemCache * pageSize / (1024 * 1024);
        }

        return new MemorySnapshot(summary.RamTotalMb, summary.RamAvailableMb, committed, commitLimit, systemCache);
    }

    /// <summary>
    /// Purge the standby list — the cached file pages Windows keeps around.
    /// Needs Administrator; without it this says so rather than pretending.
    /// </summary>
    public static MemoryAction PurgeStandbyList() => RunCommand("standby", MemoryPurgeStandbyList,
        success: "Cached file pages released",
        denied: "Purging the standby list needs Administrator.");

    /// <summary>
    /// Trim idle pages out of running processes' working sets. The processes are still there,
    /// they just give back what they are not actively using.
    /// </summary>
    public static MemoryAction EmptyWorkingSets() => RunCommand("working-sets", MemoryEmptyWorkingSets,
        success: "Idle pages returned by running processes",
        denied: "Trimming working sets needs Administrator.");

    /// <summary>
    /// Writes modified pages out to disk so they can become standby pages. Like the others, this
    /// needs Administrator.
    /// </summary>
    public static MemoryAction FlushModifiedList() => RunCommand("modified", MemoryFlushModifiedList,
        success: "Modified pages written back",
        denied: "Flushing the modified list needs Administrator.");

    private static MemoryAction RunCommand(string id, int command, string success, string denied)
    {
        // This is checked before asking for the privilege, so a non-admin user gets the plain
        // "needs Administrator" message.
        if (!Elevation.IsAdmin)
        {
            return new MemoryAction(id, false, 0, denied);
        }

        if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
        {
            return new MemoryAction(id, false, 0, "Windows refused the privilege this needs.");
        }

        // Freed memory is the rise in available MB across the call. Standby pages already count
        // as available, so a standby purge is measured by the fall in cached MB instead. Other
        // processes allocating or releasing in the gap move these figures, and a drop is clamped to 0.
        var before = Sample();
        var value = command;

        // The length 4 is the size of the int command. A nonzero NTSTATUS is reported in hex as
        // returned.
        var status = NtSetSystemInformation(SystemMemoryListInformation, ref value, 4);
        if (status != 0)
        {
            return new MemoryAction(id, false, 0, $"Windows refused the request (status 0x{status:X8}).");
        }

        // Give the standby pages a moment to actually land on the free list before measuring.
        Thread.Sleep(400);
        var after = Sample();
        var freed = Math.Max(0, command == MemoryPurgeStandbyList
            ? before.CachedMb - after.CachedMb
            : after.AvailableMb - before.AvailableMb);
        return new MemoryAction(id, true, freed, freed > 0 ? $"{success}: {freed} MB" : $"{success.TrimEnd('.')}: nothing was being held back.");
    }

    /// <summary>
    /// The modified list is flushed first so its pages can reach standby, and working sets are
    /// trimmed next. Purging standby comes last. Each step samples and sleeps on its own, so each
    /// reports only its own gain.
    /// </summary>
    public static List<MemoryAction> FreeAll() =>
        [FlushModifiedList(), EmptyWorkingSets(), PurgeStandbyList()];
}
