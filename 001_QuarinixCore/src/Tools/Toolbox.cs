/*
 * Defines the records a diagnostics tab uses for tools, results and action outcomes, plus a static
 * catalogue of tool entries that describes each one before it runs. RunAsync sends a tool id to a
 * static method on SystemTools, HardwareTools or NetTools and passes its ToolOutcome straight
 * back. RunAction handles the two action ids that clear something. The internal helpers are for
 * those tool classes: Worst turns a list of findings into one headline level, and CimJsonAsync
 * runs a PowerShell command whose JSON output CimList then reads into typed objects. Catalogue is
 * an expression-bodied property, so every access builds a new list, and Info searches that list.
 * Info matches ids ignoring case, but the switch in RunAsync compares them exactly, so
 * "DPC-Latency" finds a catalogue entry yet returns the "No such tool." outcome.
 */
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>One tool in the catalogue, as the UI frame sees it before it runs.</summary>
public sealed record ToolInfo(
    string Id,
    string Name,
    ToolGroup Group,
    string Blurb,
    bool Slow,
    bool NeedsAdmin);

/// <summary>One labelled line of a tool's result.</summary>
public sealed record ToolRow(string Label, string Value, string? Note = null, string Tone = "");

/// <summary>The shaped result of running a tool. Every tool returns this.</summary>
public sealed record ToolOutcome(
    string Id,
    string Name,
    HealthLevel Level,
    string Summary,
    List<ToolRow> Rows,
    List<HealthItem> Findings,
    string? ActionId = null,
    string? ActionLabel = null);

/// <summary>Result of pressing a tool's action button.</summary>
public sealed record ToolActionResult(string Id, bool Ok, string Message);

/// <summary>
/// The diagnostics tool suite: 22 read-only probes and two gentle actions, grouped by what
/// they look at. Reads never change anything on the machine. Actions are the two that do clear
/// something.
/// </summary>
public static class Toolbox
{
    /// <summary>The catalogue, in the order the tab shows them.</summary>
    public static IReadOnlyList<ToolInfo> Catalogue =>
    [
        new("dpc-latency",    "Scheduler jitter meter",      ToolGroup.Cpu,
            "Measures how late Windows actually wakes a thread up. High jitter is what stutter is made of, and it is invisible to an FPS counter.", Slow: true, false),
        new("core-parking",   "Core parking & clock floor",  ToolGroup.Cpu,
            "Checks whether Windows is still allowed to park cores and drop your clock between frames.", Slow: true, false),
        new("process-hogs",   "What is using this PC right now", ToolGroup.Cpu,
            "The ten processes taking the most CPU and memory at this moment, with what each of them is.", Slow: true, false),

        new("ram-speed",      "RAM speed & XMP check",       ToolGroup.Memory,
            "Compares what your memory is rated for against what it is actually running at. XMP/EXPO is off by default on most boards, and it is free performance.", Slow: true, false),
        new("page-file",      "Page file sizing",            ToolGroup.Memory,
            "Whether your page file is big enough for the heavy titles, and whether Windows is being allowed to resize it mid-game.", Slow: false, false),

        new("disk-trim",      "Drive health & TRIM",         ToolGroup.Storage,
            "Which drives are SSD, whether TRIM is on, and whether anything is close enough to full to slow down.", Slow: true, false),
        new("shader-cache",   "Shader cache inspector",      ToolGroup.Storage,
            "Finds every compiled-shader cache on the machine. A stale one is the usual cause of stutter that started after a driver update.", Slow: false, false),
        new("big-files",      "What is eating the disk",     ToolGroup.Storage,
            "The largest folders under your user profile, so you can find the 60 GB nobody remembers installing.", Slow: true, false),

        new("driver-audit",   "Driver age audit",            ToolGroup.Graphics,
            "Version and date for your GPU, network and audio drivers, and which of them is old enough to matter.", Slow: false, false),
        new("gpu-settings",   "GPU control panel audit",     ToolGroup.Graphics,
            "Reads the settings your driver has stored — power management, scheduling and the ones that quietly cap performance.", Slow: false, false),
        new("display-modes",  "Every mode your monitor offers", ToolGroup.Graphics,
            "The full mode list per monitor, so you can see what your panel can do rather than what Windows picked.", Slow: false, false),

        new("mtu-finder",     "MTU finder",                  ToolGroup.Network,
            "Finds the largest packet your connection carries without fragmenting. A wrong MTU shows up as packet loss that no speed test can see.", Slow: true, false),
        new("packet-loss",    "Packet loss & jitter",        ToolGroup.Network,
            "A sustained ping run, reported as loss and jitter rather than as an average — because it is the spikes that lose you fights.", Slow: true, false),
        new("route-hops",     "Route to the server",         ToolGroup.Network,
            "Latency at every hop between you and a target, so you can see whether the problem is your house, your ISP, or the game.", Slow: true, false),
        new("wifi-quality",   "Wi-Fi quality",               ToolGroup.Network,
            "Signal, band, channel and negotiated rate — and an honest read on whether Wi-Fi is what is costing you.", Slow: true, false),
        new("dns-race",       "DNS resolver race",           ToolGroup.Network,
            "Times the public resolvers against the one your ISP gave you. It does not change your ping in-game; it changes how fast things start.", Slow: true, false),

        new("crash-scan",     "Crash & error scan",          ToolGroup.System,
            "Reads the Windows event log for the four things that matter: hardware errors, unexpected shutdowns, driver resets and app crashes.", Slow: true, true),
        new("pending-reboot", "Pending restart check",       ToolGroup.System,
            "Whether Windows is holding a half-finished update that is waiting for a restart. This is a common cause of tweaks appearing not to work.", Slow: false, false),
        new("startup-impact", "Startup programs",            ToolGroup.System,
            "Everything that launches with Windows, per-machine and per-user, with a switch for each one.", Slow: false, false),
        new("scheduled-tasks","Noisy scheduled tasks",       ToolGroup.System,
            "The updaters and telemetry tasks that wake up on a timer while you play.", Slow: true, false),
        new("bloatware",      "Preinstalled apps",           ToolGroup.System,
            "What the OEM and Microsoft put on this machine that you did not ask for.", Slow: true, false),

        new("time-sync",      "Clock accuracy",              ToolGroup.Security,
            "How far your clock is from real time. A drifted clock breaks matchmaking, anti-cheat handshakes and two-factor logins.", Slow: true, false),
    ];

    /// <summary>Catalogue entry for one tool.</summary>
    public static ToolInfo? Info(string id) =>
        Catalogue.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Run one tool. Unknown ids come back as an empty outcome rather than throwing.</summary>
    public static async Task<ToolOutcome> RunAsync(string id, CancellationToken ct = default) =>
        id switch
        {
            "dpc-latency"    => await SystemTools.SchedulerJitterAsync(ct),
            "core-parking"   => await SystemTools.CoreParkingAsync(ct),
            "process-hogs"   => await SystemTools.ProcessHogsAsync(ct),

            "ram-speed"      => await HardwareTools.RamSpeedAsync(ct),
            "page-file"      => HardwareTools.PageFile(),

            "disk-trim"      => await HardwareTools.DiskTrimAsync(ct),
            "shader-cache"   => HardwareTools.ShaderCaches(),
            "big-files"      => await SystemTools.BigFoldersAsync(ct),

            "driver-audit"   => HardwareTools.DriverAudit(),
            "gpu-settings"   => HardwareTools.GpuSettings(),
            "display-modes"  => HardwareTools.DisplayModes(),

            "mtu-finder"     => await NetTools.MtuAsync(ct),
            "packet-loss"    => await NetTools.PacketLossAsync(ct),
            "route-hops"     => await NetTools.RouteAsync(ct),
            "wifi-quality"   => await NetTools.WifiAsync(ct),
            "dns-race"       => await NetTools.DnsRaceAsync(ct),

            "crash-scan"     => await SystemTools.CrashScanAsync(ct),
            "pending-reboot" => SystemTools.PendingReboot(),
            "startup-impact" => SystemTools.StartupImpact(),
            "scheduled-tasks"=> await SystemTools.ScheduledTasksAsync(ct),
            "bloatware"      => await SystemTools.BloatwareAsync(ct),

            "time-sync"      => await SystemTools.TimeSyncAsync(ct),

            _ => new ToolOutcome(id, id, HealthLevel.Info, "No such tool.", [], []),
        };

    /// <summary>Run a tool's action button, if the tool has one.</summary>
    public static ToolActionResult RunAction(string actionId) => actionId switch
    {
        "clear-shaders" => Finish(actionId, ShaderCache.Clear(null).Message),
        "free-memory"   => Finish(actionId, MemoryManager.FreeAll().Sum(a => a.FreedMb) is var freed && freed > 0
            ? $"{freed} MB released."
            : "Nothing was being held back."),
        _ => new ToolActionResult(actionId, false, "Unknown action."),
    };

    /// <summary>
    /// Every recognised action is reported with Ok set to true, so the message is the only thing
    /// that tells outcomes apart. For example, free-memory with a total of 0 MB freed is still Ok,
    /// with the text "Nothing was being held back."
    /// </summary>
    static ToolActionResult Finish(string id, string message) => new(id, true, message);

    /// <summary>Worst finding becomes the tool's headline level.</summary>
    internal static HealthLevel Worst(IEnumerable<HealthItem> findings)
    {
        // The findings are materialised once because the checks below enumerate them up to three
        // times, and a lazy query would otherwise run again on each pass.
        var f = findings.ToList();
        // Severity is checked from the top down, so a single Bad finding outweighs any number of
        // Warnings. For example, [Info, Warning, Bad] gives Bad.
        if (f.Any(x => x.Level == HealthLevel.Bad)) return HealthLevel.Bad;
        // Reached only when nothing is Bad. For example, [Info, Warning] gives Warning.
        if (f.Any(x => x.Level == HealthLevel.Warning)) return HealthLevel.Warning;
        // An empty list means the tool found nothing to report and counts as Good. A list with no
        // Bad or Warning findings, such as all Info, gives Info rather than Good.
        return f.Count == 0 ? HealthLevel.Good : HealthLevel.Info;
    }

    /// <summary>Run a CIM/WMI query and hand back its JSON, trimmed.</summary>
    internal static async Task<string> CimJsonAsync(string command, CancellationToken ct, int timeoutMs = 20_000)
    {
        // The command is placed inside double quotes after -Command. -NoProfile and
        // -NonInteractive keep user profile scripts and prompts out of the run, and
        // -ExecutionPolicy Bypass keeps the local policy from blocking it. The default timeout is
        // 20,000 ms, and the caller's token is passed through.
        var r = await Shell.RunAsync(
            "powershell",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + command + "\"",
            timeoutMs, ct);
        // Only standard output is returned; anything written to the error stream is dropped here.
        // Trimming matters to CimList: it lets the '[' check see the first real character, and it
        // turns whitespace-only output into an empty string, which then gives an empty list.
        return r.StdOut.Trim();
    }

    /// <summary>
    /// ConvertTo-Json writes a bare value when one item answers and an array when several do, so
    /// both shapes are read. Empty or malformed output gives an empty list.
    /// </summary>
    internal static List<T> CimList<T>(string raw)
    {
        // Any exception from deserialising, such as malformed or half-written JSON, is caught, and
        // the result is an empty list instead of an error.
        try
        {
            // The first character decides the shape. "[{...},{...}]" is read as a list and gives
            // two items, and a list literal of null gives an empty list through the ?? fallback.
            // "{...}" is read as a single T and wrapped in a one-item list. An empty string skips
            // the deserialiser entirely.
            return raw.StartsWith('[') ? System.Text.Json.JsonSerializer.Deserialize<List<T>>(raw) ?? new()
                : raw.Length > 0 ? new() { System.Text.Json.JsonSerializer.Deserialize<T>(raw)! }
                : new();
        }
        catch { return new(); }
    }
}
