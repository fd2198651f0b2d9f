/*
 * Runs a fixed set of machine checks and grades each as Good, Warning, Bad or Info, reading the
 * registry, the system drive, memory totals, elevation and whether PresentMon is present. Run
 * calls each private check once in a set order and collects one HealthItem per check, so the
 * result always holds seven items. Only the VBS and GPU scheduling warnings carry a FixTweakId
 * naming the tweak that remedies them.
 */
using System.Globalization;
using Quarinix.Core.Hardware;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>
/// FixTweakId stays null unless a finding has a matching tweak; in this file only the vbs and hags
/// warnings set it.
/// </summary>
public sealed record HealthItem(string Id, HealthLevel Level, string Title, string Detail, string? FixTweakId = null);

/// <summary>
/// Reads the things that quietly eat frames before the user has even started
/// optimising — and pairs findings with the tweak that remedies them.
///
/// Where a setting needs admin to write but is perfectly readable without it
/// (Hardware-Accelerated GPU Scheduling, for instance), we still read it — the
/// guide should tell the truth about the machine rather than invent a state.
/// </summary>
public static class HealthCheck
{
    public static List<HealthItem> Run()
    {
        var items = new List<HealthItem>();
        // Read once here and handed to Memory, so memory figures come from a single snapshot.
        var sys = SystemInfo.Get();

        items.Add(DriverAge());
        items.Add(DiskSpace());
        items.Add(Memory(sys));
        items.Add(Vbs());
        items.Add(Hags());
        items.Add(AdminRights());
        items.Add(PresentMon());
        return items;
    }

    private static HealthItem DriverAge()
    {
        // Enumerates the numbered instance subkeys of this device class; the first with a
        // non-blank DriverDesc decides the result, so only one adapter is ever reported.
        foreach (var sub in RegistryHelper.SubKeyNames(RegRoot.HKLM, @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
        {
            // Skips non-numeric subkeys, which are not adapter instances.
            if (!int.TryParse(sub, out _)) continue;
            var path = $@"SYSTEM\CurrentControlSet\Control\Class\{{4d36e968-e325-11ce-bfc1-08002be10318}}\{sub}";
            var name = RegistryHelper.ReadString(RegRoot.HKLM, path, "DriverDesc");
            if (string.IsNullOrWhiteSpace(name)) continue;

            var dateStr = RegistryHelper.ReadString(RegRoot.HKLM, path, "DriverDate");
            var ver = RegistryHelper.ReadString(RegRoot.HKLM, path, "DriverVersion") ?? "";
            // Stored as month-day-year text whatever the regional format. An unparseable date
            // still reports the adapter, but at Info level with no age.
            if (!DateTime.TryParseExact(dateStr, "M-d-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return new HealthItem("driver", HealthLevel.Info, "GPU driver", $"{name} · driver {ver}");

            // Months are approximated as 30-day blocks and truncated: 200 days gives 6 (Good,
            // since Warning needs more than 6), 210 gives 7 (Warning), 400 gives 13 (Bad).
            int months = (int)((DateTime.Now - date).TotalDays / 30.0);
            var lvl = months > 12 ? HealthLevel.Bad : months > 6 ? HealthLevel.Warning : HealthLevel.Good;
            string detail = months > 6
                ? $"{name} · driver is about {months} months old ({date:MMM yyyy}). Newer drivers regularly add double-digit gains in new titles."
                : $"{name} · driver from {date:MMM yyyy}, recent enough.";
            return new HealthItem("driver", lvl, "GPU driver", detail);
        }

        // Reached when no numeric subkey has a driver description.
        return new HealthItem("driver", HealthLevel.Info, "GPU driver", "Could not read driver information");
    }

    private static HealthItem DiskSpace()
    {
        try
        {
            // The system drive is taken as the root of the system directory, with a C: fallback if
            // no root is found.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            var d = new DriveInfo(root);
            double freeGb = d.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            double totalGb = d.TotalSize / 1024.0 / 1024 / 1024;
            // A zero or negative total yields 0%, which grades Bad. For example, 50 GB free of 500
            // GB is 10%, which is Warning (Bad starts below 5%, Good at 12%).
            double pct = totalGb <= 0 ? 0 : freeGb / totalGb * 100;
            var lvl = pct < 5 ? HealthLevel.Bad : pct < 12 ? HealthLevel.Warning : HealthLevel.Good;
            string detail = pct < 12
                ? $"{freeGb:0.0} GB free of {totalGb:0.0} GB ({pct:0}%). Windows needs headroom for the page file and shader caches; below 10% it starts costing performance."
                : $"{freeGb:0.0} GB free of {totalGb:0.0} GB ({pct:0}%)";
            return new HealthItem("disk", lvl, "System drive space", detail);
        }
        catch { return new HealthItem("disk", HealthLevel.Info, "System drive space", "Could not read drive information"); }
    }

    private static HealthItem Memory(SystemSummary sys)
    {
        // For example, 12288 MB is 12.0 GB, which grades Warning; 8 GB and up is Warning, 16 GB
        // and up is Good.
        double gb = sys.RamTotalMb / 1024.0;
        var lvl = gb < 8 ? HealthLevel.Bad : gb < 16 ? HealthLevel.Warning : HealthLevel.Good;
        string detail = gb < 16
            ? $"{gb:0.0} GB installed. Modern titles routinely want 16 GB; below that, suspending background apps matters a lot more."
            : $"{gb:0.0} GB installed, {sys.RamAvailableMb / 1024.0:0.0} GB free right now. If your RAM kit is rated above 2133 MHz, check that XMP/EXPO is enabled in the BIOS — it is off by default on many boards.";
        return new HealthItem("ram", lvl, "System memory", detail);
    }

    private static HealthItem Vbs()
    {
        var v = RegistryHelper.ReadDword(RegRoot.HKLM, @"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity");
        var hvci = RegistryHelper.ReadDword(RegRoot.HKLM, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled");
        // Null/absent keys mean Windows' own defaults — treat anything not explicitly zero as on.
        bool off = v == 0 && hvci == 0;
        return off
            ? new HealthItem("vbs", HealthLevel.Good, "Virtualization-Based Security", "Disabled — no virtualization overhead.")
            : new HealthItem("vbs", HealthLevel.Warning, "Virtualization-Based Security", "Enabled or left at the Windows default. This typically costs 5-15% of your frames.", "vbs-off");
    }

    private static HealthItem Hags()
    {
        var v = RegistryHelper.ReadDword(RegRoot.HKLM, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
        // Only the value 2 counts as on; a missing value or any other number is reported as off.
        bool on = v is 2;
        return on
            ? new HealthItem("hags", HealthLevel.Good, "GPU scheduling", "Hardware-accelerated GPU scheduling is on.")
            : new HealthItem("hags", HealthLevel.Warning, "GPU scheduling", "Hardware-accelerated GPU scheduling is off. It lowers CPU overhead on modern GPUs.", "hags-on");
    }

    private static HealthItem AdminRights()
        => Elevation.IsAdmin
            ? new HealthItem("admin", HealthLevel.Good, "Privileges", "Running as Administrator — every tweak is available.")
            : new HealthItem("admin", HealthLevel.Bad, "Privileges", "Not running as Administrator. Machine-wide tweaks will be reported as Blocked until you reopen Quarinix as admin.");

    private static HealthItem PresentMon()
        => Bench.PresentMonBench.FindExe() is null
            ? new HealthItem("presentmon", HealthLevel.Info, "FPS measurement", "PresentMon is not installed, so Quarinix cannot measure your real FPS. Drop PresentMon.exe into the tools folder to enable it.")
            : new HealthItem("presentmon", HealthLevel.Good, "FPS measurement", "PresentMon is installed — before/after benchmarking is available.");
}
