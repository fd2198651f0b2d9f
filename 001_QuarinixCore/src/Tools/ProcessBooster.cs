using System.Runtime.InteropServices;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>One process touched by a boost.</summary>
public sealed record BoostedProcess(int Pid, string Name, string Priority, bool PowerThrottlingOff, bool Boosted);

/// <summary>Result of a boost pass.</summary>
public sealed record ProcessBoostResult(bool Ok, string Message, IReadOnlyList<BoostedProcess> Affected, int BackgroundTrimmed);

/// <summary>
/// Honest in-session boosting: raise a game's CPU priority to High, and turn off
/// Windows' automatic power throttling of it (EcoQoS), so it isn't placed on slow cores or
/// throttled to E-cores even when plugged in. Also trims background processes' working sets.
/// All standard, documented Windows APIs; reversible without a restart.
/// </summary>
public static class ProcessBooster
{
    // ProcessPowerThrottling = 4 in the PROCESS_INFORMATION_CLASS enum.
    private const int ProcessPowerThrottling = 4;
    private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    private const uint PROCESS_SET_INFORMATION = 0x00000200;

    /// <summary>
    /// Must match the native struct of three 32-bit fields. The size passed to
    /// SetProcessInformation is taken from this layout (12 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;   // ULONG
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, int informationClass, ref PROCESS_POWER_THROTTLING_STATE info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);

    /// <summary>Processes worth reclaiming RAM from while a game runs — none are the game itself.</summary>
    private static readonly string[] TrimCandidates =
        { "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "Discord", "Spotify", "Slack", "Teams", "steamwebhelper", "EpicGamesLauncher", "Code", "explorer" };

    /// <summary>Boost the named game: High priority + no EcoQoS. Optionally trim background working sets.</summary>
    public static ProcessBoostResult Boost(string gameExeName, bool trimBackground = true)
    {
        var procs = ProcessHelper.ByName(gameExeName);
        // When the game isn't running, nothing is boosted and no background trimming happens.
        if (procs.Length == 0)
            return new ProcessBoostResult(false, gameExeName + " is not running.", Array.Empty<BoostedProcess>(), 0);

        var affected = new List<BoostedProcess>();
        foreach (var p in procs)
        {
            var prio = ProcessHelper.SetPriority(p.Id, System.Diagnostics.ProcessPriorityClass.High);
            var ecoOff = SetPowerThrottling(p.Id, disable: true);
            // A process counts as boosted if either the priority change or the throttling change
            // succeeded. When setting priority fails, the actual current priority is read back for
            // display.
            affected.Add(new BoostedProcess(p.Id, p.ProcessName, prio ? "High" : Describe(p.Id), ecoOff, prio || ecoOff));
        }

        // Trimming runs whether or not any game process was boosted.
        int trimmed = trimBackground ? TrimBackground(gameExeName) : 0;
        int changed = affected.Count(a => a.Boosted);

        return new ProcessBoostResult(
            changed > 0,
            changed > 0
                ? $"Raised {changed} process(es) of {gameExeName} to High priority"
                  + (trimmed > 0 ? $" and reclaimed idle pages from {trimmed} background app(s)." : ".")
                : "Windows refused the change — try running Quarinix as Administrator.",
            affected, trimmed);
    }

    /// <summary>Put a game back to normal priority and re-enable Windows's power management.</summary>
    public static ProcessBoostResult Release(string gameExeName)
    {
        var procs = ProcessHelper.ByName(gameExeName);
        // Releasing when the game isn't running counts as success.
        if (procs.Length == 0)
            return new ProcessBoostResult(true, "Nothing to release.", Array.Empty<BoostedProcess>(), 0);

        var affected = new List<BoostedProcess>();
        foreach (var p in procs)
        {
            var prio = ProcessHelper.SetPriority(p.Id, System.Diagnostics.ProcessPriorityClass.Normal);
            // The result is ignored, and PowerThrottlingOff is always reported as false after a
            // release.
            SetPowerThrottling(p.Id, disable: false);
            affected.Add(new BoostedProcess(p.Id, p.ProcessName, prio ? "Normal" : Describe(p.Id), false, prio));
        }
        // Ok is true even if every priority reset failed. Check each Affected entry for the
        // outcome.
        return new ProcessBoostResult(true, $"{gameExeName} returned to normal priority.", affected, 0);
    }

    /// <summary>Read one game process's current priority/EcoQoS without changing anything.</summary>
    public static BoostedProcess? Inspect(string gameExeName)
    {
        // Only the first matching process is inspected, even when the game runs several.
        var p = ProcessHelper.ByName(gameExeName).FirstOrDefault();
        if (p == null) return null;
        var prio = ProcessHelper.GetPriority(p.Id);
        // EcoQoS state isn't reliably readable cross-process; report priority and mark EcoQoS off only if we did set it (Boost).
        return new BoostedProcess(p.Id, p.ProcessName, prio?.ToString() ?? "Unknown", false,
            prio is System.Diagnostics.ProcessPriorityClass.High or System.Diagnostics.ProcessPriorityClass.AboveNormal);
    }

    private static string Describe(int pid) => ProcessHelper.GetPriority(pid)?.ToString() ?? "Unknown";

    /// <summary>Toggle Windows's ProcessPowerThrottling (EcoQoS) for a pid. Returns false if not permitted.</summary>
    private static bool SetPowerThrottling(int pid, bool disable)
    {
        var h = OpenProcess(PROCESS_SET_INFORMATION, false, pid);
        // A zero handle means the open was refused or the process is gone. There is nothing to
        // close, so return before the finally.
        if (h == IntPtr.Zero) return false;
        try
        {
            var state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                // To DISABLE throttling: set ControlMask to the power bit and leave StateMask 0.
                // To ENABLE (restore default): clear the control bit.
                ControlMask = disable ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
                StateMask = 0,
            };
            return SetProcessInformation(h, ProcessPowerThrottling, ref state,
                (uint)Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
        }
        catch { return false; }
        finally { CloseHandle(h); }
    }

    /// <summary>Trim working sets of known background apps (never the game itself). Returns how many were trimmed.</summary>
    private static int TrimBackground(string gameExeName)
    {
        // The extension is stripped so that a game passed as "Discord.exe" still matches the
        // "Discord" candidate and is never trimmed.
        var gameBase = System.IO.Path.GetFileNameWithoutExtension(gameExeName);
        int count = 0;
        foreach (var name in TrimCandidates)
        {
            if (name.Equals(gameBase, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var p in ProcessHelper.ByName(name))
            {
                // The count is per process, so a browser with many processes adds one for each
                // trimmed process. A failure on one process doesn't stop the others.
                try { if (ProcessHelper.TrimWorkingSet(p.Id)) count++; } catch { /* ignore */ }
            }
        }
        return count;
    }
}
