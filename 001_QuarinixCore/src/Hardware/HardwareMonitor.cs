/*
 * Samples CPU load, RAM use and NVIDIA GPU figures into a HardwareSample. CPU load is a difference
 * between two GetSystemTimes readings, so the instance keeps the previous counters and each call
 * measures the time since the last one. RAM comes from SystemInfo.Get. GPU data comes from running
 * nvidia-smi once per sample and parsing its CSV line; its path is looked up once and cached on
 * the instance.
 */
using System.Runtime.InteropServices;
using Quarinix.Core.Win;

namespace Quarinix.Core.Hardware;

/// <summary>
/// Filled positionally from the seven nvidia-smi query columns, in the same order as the query
/// string in SampleGpuAsync.
/// </summary>
public sealed record GpuStats(
    string Name,
    double UtilPercent,
    double TempC,
    double ClockMhz,
    double PowerWatts,
    double MemUsedMb,
    double MemTotalMb);

/// <summary>A point-in-time reading of how hard your computer is working.</summary>
public sealed record HardwareSample(
    double CpuPercent,
    double RamUsedGb,
    double RamTotalGb,
    GpuStats? Gpu,
    string? GpuNote)
{
    /// <summary>
    /// A zero total, as when the memory call fails, gives 0 instead of dividing by zero; 8 of 16 GB
    /// gives 50.
    /// </summary>
    public double RamPercent => RamTotalGb <= 0 ? 0 : RamUsedGb / RamTotalGb * 100.0;
}

/// <summary>
/// Reads live CPU, RAM and GPU usage.
///
/// CPU and RAM are read from Windows directly. GPU usage needs a vendor tool because
/// Windows itself does not expose utilisation, temperature or power draw:
///   - NVIDIA: nvidia-smi, which ships with the driver.
///   - AMD / Intel: there is no supported command-line interface, so we say so plainly
///     rather than guessing.
/// </summary>
public sealed class HardwareMonitor
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    /// <summary>
    /// Layout of the native FILETIME, a 64-bit tick count split into two 32-bit halves.
    /// </summary>
    private struct FILETIME { public uint Low; public uint High; }

    /// <summary>
    /// High=1, Low=5 gives 4294967301.
    /// </summary>
    private static ulong ToUlong(FILETIME t) => ((ulong)t.High << 32) | t.Low;

    /// <summary>
    /// Counters from the previous GetSystemTimes call; all zero until the first call, which is how
    /// SampleCpu detects that there is no baseline.
    /// </summary>
    private ulong _prevIdle, _prevKernel, _prevUser;

    public async Task<HardwareSample> SampleAsync(CancellationToken ct = default)
    {
        // CPU is read first and advances the stored baseline, so the very first SampleAsync on an
        // instance reports 0% CPU.
        var cpu = SampleCpu();
        // SystemInfo.Get builds the whole summary, including registry and display reads, although
        // only the two memory fields are used here.
        var (usedGb, totalGb) = SampleRam();
        var (gpu, note) = await SampleGpuAsync(ct);

        return new HardwareSample(Math.Round(cpu, 1), usedGb, totalGb, gpu, note);
    }

    private double SampleCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
            return 0;

        var ri = ToUlong(idle);
        var rk = ToUlong(kernel);
        var ru = ToUlong(user);

        // The first call has no baseline, so report 0 rather than a spike.
        if (_prevKernel == 0 && _prevUser == 0)
        {
            _prevIdle = ri; _prevKernel = rk; _prevUser = ru;
            return 0;
        }

        // Unsigned subtraction of tick counts since the previous call.
        var idleDelta = ri - _prevIdle;
        var totalDelta = (rk - _prevKernel) + (ru - _prevUser);   // kernel already includes idle
        _prevIdle = ri; _prevKernel = rk; _prevUser = ru;

        if (totalDelta == 0) return 0;
        // Idle delta 300 against kernel 700 plus user 300 gives 1 - 300/1000 = 70% busy; the clamp
        // keeps odd readings within 0–100.
        var busy = (1.0 - (double)idleDelta / totalDelta) * 100.0;
        return Math.Clamp(busy, 0, 100);
    }

    private static (double used, double total) SampleRam()
    {
        var s = SystemInfo.Get();
        var totalGb = s.RamTotalMb / 1024.0;
        // Used memory is total minus available, in MB, converted to GB and rounded to one decimal.
        var usedGb = (s.RamTotalMb - s.RamAvailableMb) / 1024.0;
        return (Math.Round(usedGb, 1), Math.Round(totalGb, 1));
    }

    private async Task<(GpuStats? Gpu, string? Note)> SampleGpuAsync(CancellationToken ct)
    {
        var smi = FindNvidiaSmi();
        if (smi is null)
        {
            // No nvidia-smi is reported as a null GPU plus a human-readable note instead of an
            // error.
            return (null, "Live GPU stats need nvidia-smi, which ships with NVIDIA drivers. " +
                          "AMD and Intel do not provide an equivalent command-line tool.");
        }

        const string args = "--query-gpu=name,utilization.gpu,temperature.gpu,clocks.current.graphics," +
                            "power.draw,memory.used,memory.total --format=csv,noheader,nounits";

        var r = await Shell.RunAsync(smi, args, 8000, ct);
        if (!r.Ok) return (null, "nvidia-smi did not respond");

        // Only the first non-blank line is read, so with several GPUs only the first one listed is
        // reported.
        var line = r.StdOut.Split('\n').FirstOrDefault(l => l.Trim().Length > 0);
        if (line is null) return (null, "nvidia-smi returned nothing");

        var parts = line.Split(',').Select(p => p.Trim()).ToArray();
        if (parts.Length < 7) return (null, "Unexpected nvidia-smi output");

        double D(int i)
        {
            // The invariant culture keeps "45.5" parsing the same on every locale; any value that
            // fails to parse becomes 0 rather than failing the whole sample.
            var ok = double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v);
            return ok ? v : 0;
        }

        return (new GpuStats(parts[0], D(1), D(2), D(3), D(4), D(5), D(6)), null);
    }

    /// <summary>
    /// Cached path; with _nvidiaChecked, a null result is also cached, so a later install is not
    /// noticed by this instance.
    /// </summary>
    private string? _nvidiaSmi;
    private bool _nvidiaChecked;

    private string? FindNvidiaSmi()
    {
        if (_nvidiaChecked) return _nvidiaSmi;
        _nvidiaChecked = true;

        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"),
            @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe"
        };
        // The first existing candidate wins, so the system folder copy is preferred.
        _nvidiaSmi = candidates.FirstOrDefault(File.Exists);
        return _nvidiaSmi;
    }
}
