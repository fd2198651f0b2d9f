/*
 * Collects OS, CPU, GPU, memory and display details into one SystemSummary. Get combines registry
 * reads through RegistryHelper, Environment.ProcessorCount, a GlobalMemoryStatusEx call and
 * DisplayHelper. Each helper falls back to a placeholder ("Unknown", an empty string, zeros or
 * null) instead of throwing when its source is missing. HardwareMonitor calls Get on every sample
 * for its RAM figures.
 */
using System.Runtime.InteropServices;
using Quarinix.Core.Win;

namespace Quarinix.Core.Hardware;

public sealed record SystemSummary(
    string Windows,
    string Cpu,
    int Cores,
    string Gpu,
    string GpuDriver,
    long RamTotalMb,
    long RamAvailableMb,
    string? Display);

/// <summary>
/// Hardware and OS details, read from WMI-equivalent registry keys and Win32 calls.
/// This is the same information Device Manager and Task Manager expose, gathered
/// without shelling out.
/// </summary>
public static class SystemInfo
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    public static SystemSummary Get()
    {
        var (gpu, driver) = Gpu();
        var (ramTotal, ramAvail) = Ram();
        var display = DisplayHelper.GetPrimary();

        // Display is null when no primary display is found; otherwise it shows the current mode
        // and the highest refresh rate at that resolution.
        return new SystemSummary(
            Windows: WindowsName(),
            Cpu: RegistryHelper.ReadString(RegRoot.HKLM,
                @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim() ?? "Unknown",
            Cores: Environment.ProcessorCount,
            Gpu: gpu,
            GpuDriver: driver,
            RamTotalMb: ramTotal,
            RamAvailableMb: ramAvail,
            Display: display is null ? null : $"{display.Current} (max {display.BestAtCurrentResolution.Hz}Hz)");
    }

    private static string WindowsName()
    {
        var product = RegistryHelper.ReadString(RegRoot.HKLM,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
        var display = RegistryHelper.ReadString(RegRoot.HKLM,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        var build = RegistryHelper.ReadString(RegRoot.HKLM,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");

        // ProductName still reads "Windows 10" on Windows 11 (a long-standing Microsoft
        // quirk). The first build of Windows 11 was 22000.
        if (int.TryParse(build, out var b) && b >= 22000 && product.Contains("Windows 10"))
            product = product.Replace("Windows 10", "Windows 11");

        // A missing DisplayVersion leaves two spaces, which the replace collapses: "Windows 11 Pro
        // (build 22631)" becomes "Windows 11 Pro (build 22631)".
        return $"{product} {display} (build {build})".Replace("  ", " ").Trim();
    }

    private static (string Name, string Driver) Gpu()
    {
        const string root = @"SYSTEM\CurrentControlSet\Control\Class\" +
                            "{4d36e968-e325-11ce-bfc1-08002be10318}";
        // Subkeys are visited in the order RegistryHelper returns them, and the first one with a
        // non-blank DriverDesc wins.
        foreach (var sub in RegistryHelper.SubKeyNames(RegRoot.HKLM, root))
        {
            if (!int.TryParse(sub, out _)) continue;   // 0000, 0001 ... skip "Properties"
            var p = $@"{root}\{sub}";
            var name = RegistryHelper.ReadString(RegRoot.HKLM, p, "DriverDesc");
            if (!string.IsNullOrWhiteSpace(name))
            {
                // A missing DriverVersion becomes an empty string so the returned tuple never
                // holds null.
                var driver = RegistryHelper.ReadString(RegRoot.HKLM, p, "DriverVersion") ?? "";
                return (name, driver);
            }
        }
        return ("Unknown", "");
    }

    private static (long TotalMb, long AvailableMb) Ram()
    {
        // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref status)) return (0, 0);
        // Bytes are divided down to whole MB with truncation, so 17179869184 bytes gives 16384; a
        // failed call gives zeros, which makes RamPercent 0.
        return ((long)(status.ullTotalPhys / 1024 / 1024),
                (long)(status.ullAvailPhys / 1024 / 1024));
    }

    /// <summary>
    /// Field order and types must match the native MEMORYSTATUSEX exactly, because the sequential
    /// layout is marshalled field by field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
}
