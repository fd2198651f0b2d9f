using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Quarinix.Core.Win;

/// <summary>Small process operations. Every call answers false or null instead of throwing.</summary>
public static class ProcessHelper
{
    const uint PROCESS_SET_QUOTA = 0x0100, PROCESS_SUSPEND_RESUME = 0x0800, PROCESS_QUERY_INFORMATION = 0x0400;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint h);

    [DllImport("ntdll.dll")]
    static extern int NtSuspendProcess(nint process);

    [DllImport("ntdll.dll")]
    static extern int NtResumeProcess(nint process);

    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool EmptyWorkingSet(nint process);

    /// <summary>Names come with or without ".exe"; process names never carry it.</summary>
    public static Process[] ByName(string name)
    {
        var bare = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        try { return Process.GetProcessesByName(bare); }
        catch { return Array.Empty<Process>(); }
    }

    public static bool IsRunning(string exeName)
    {
        var found = ByName(exeName);
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    public static bool SetPriority(int pid, ProcessPriorityClass priority)
    {
        try { using var p = Process.GetProcessById(pid); p.PriorityClass = priority; return true; }
        catch { return false; }
    }

    public static ProcessPriorityClass? GetPriority(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.PriorityClass; }
        catch { return null; }
    }

    public static bool Suspend(int pid) => WithHandle(pid, PROCESS_SUSPEND_RESUME, h => NtSuspendProcess(h) == 0);

    public static bool Resume(int pid) => WithHandle(pid, PROCESS_SUSPEND_RESUME, h => NtResumeProcess(h) == 0);

    /// <summary>Asks Windows to page out what the process is not using right now.</summary>
    public static bool TrimWorkingSet(int pid) =>
        WithHandle(pid, PROCESS_SET_QUOTA | PROCESS_QUERY_INFORMATION, EmptyWorkingSet);

    static bool WithHandle(int pid, uint access, Func<nint, bool> action)
    {
        var h = OpenProcess(access, false, pid);
        if (h == 0) return false;
        try { return action(h); }
        catch { return false; }
        finally { CloseHandle(h); }
    }
}
