using System.Globalization;
using System.Runtime.InteropServices;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>
/// Reads the CPU &amp; GPU clocks and temperatures and reports whether the
/// machine is being held back on purpose, and why.
///
/// Two limits, kept apart, because they diagnose different problems:
///
/// * <b>CPU is read from Windows' own power info</b> (<c>CallNtPowerInformation</c>),
///   which every modern CPU answers with its configured top speed and its
///   current allowance. That works on any vendor and needs no dependency.
///   Crucially it reports the <i>configured</i> ceiling, not a live
///   temperature — so a low number here points at battery saver or a power
///   limit set by the BIOS/OEM tool, which is exactly what Quarinix's
///   power-plan tweak undoes. It never claims a <i>die temperature</i>.
///
/// * <b>GPU is read from <c>nvidia-smi</c></b> when present, because that is
///   where <i>live</i> temperature, clocks, power and a per-reason throttle
///   flag come from, and the reason names — thermal, power, application
///   clock — are what turns "why are my FPS low" into something actionable.
///   On other cards the findings are CPU-side only, and Quarinix says so
///   rather than inventing GPU numbers.
/// </summary>
public static class ThermalWatch
{
    private sealed record GpuThermal(
        double TempC, double ClockMhz, double MaxClockMhz,
        double PowerW, double PowerLimitW, ulong ThrottleMask);

    // --- CPU --------------------------------------------------------------

    // PROCESSOR_POWER_INFORMATION is read straight out of powrprof.
    [DllImport("powrprof.dll")]
    private static extern int CallNtPowerInformation(
        int informationLevel, nint inputBuffer, uint inputBufferSize,
        nint outputBuffer, uint outputBufferSize);

    /// <summary>
    /// Information level that returns per-processor power entries.
    /// </summary>
    private const int ProcessorInformation = 11;

    /// <summary>
    /// Field order and width must match the native struct (six uints, 24 bytes), or every entry
    /// after the first is read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESSOR_POWER_INFORMATION
    {
        public uint Number;
        public uint MaxMhz;
        public uint CurrentMhz;
        public uint MhzLimit;
        public uint MaxIdleState;
        public uint CurrentIdleState;
    }

    /// <summary>Null when the call fails; never throws.</summary>
    public static CpuClockState? ReadCpuClocks()
    {
        int cores = Environment.ProcessorCount;
        int size = Marshal.SizeOf<PROCESSOR_POWER_INFORMATION>();
        // One struct per logical processor, so the call fills an array of entries laid out back to
        // back.
        var buffer = Marshal.AllocHGlobal(size * cores);
        try
        {
            int status = CallNtPowerInformation(
                ProcessorInformation, IntPtr.Zero, 0, buffer, (uint)(size * cores));
            // A non-zero status is a failure. The finally block still frees the buffer.
            if (status != 0) return null;

            double rated = 0, current = 0, limit = 0;
            for (int i = 0; i < cores; i++)
            {
                var p = Marshal.PtrToStructure<PROCESSOR_POWER_INFORMATION>(
                    buffer + i * size);
                // Rated and limit take the highest value across cores, while current is summed and
                // averaged at the return. For example, four cores at 3600, 1200, 1200 and 1200 MHz
                // report 1800.
                rated = Math.Max(rated, p.MaxMhz);
                current += p.CurrentMhz;
                limit = Math.Max(limit, p.MhzLimit);
            }
            // The average of current speed across cores, rounded — a single
            // core boosting to the headline number would overstate how open
            // the package really is.
            return new CpuClockState(cores, rated,
                Math.Round(current / cores), limit);
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    // --- GPU --------------------------------------------------------------

    // nvidia-smi throttle-reason bits.
    private static readonly (ulong Bit, ThrottleSeverity Sev, string Title,
                              string Detail, string Remediation)[] GpuReasons =
    {
        (0x0000000000000040L, ThrottleSeverity.Severe, "GPU is thermal throttling",
         "The card has hit its temperature limit and is dropping clocks to protect itself.",
         "This is airflow, not software. Clean the dust filters, check the case fans, "
         + "and raise the fan curve. No setting in Quarinix can give these frames back."),
        (0x0000000000000020L, ThrottleSeverity.Mild, "GPU is close to its thermal limit",
         "The driver has begun easing clocks back as temperature climbs.",
         "Still fine, but a hotter room or a longer session will turn this into real "
         + "frame loss."),
        (0x0000000000000004L, ThrottleSeverity.Mild, "GPU is at its power limit",
         "The card wants more watts than its power limit allows, so it is capping itself.",
         "Normal for a card running flat out. Raising the power limit in your GPU "
         + "tool buys a little more, at the cost of heat."),
        (0x0000000000000080L, ThrottleSeverity.Severe, "GPU power brake engaged",
         "The power supply or the card's protection circuit is pulling clocks down hard.",
         "Usually an underpowered or ageing PSU, or a bad power cable. Worth "
         + "checking before blaming the game."),
        (0x0000000000000002L, ThrottleSeverity.Mild, "GPU clocks are pinned by an application",
         "Something has locked the card to a fixed clock speed.",
         "Check for an overclocking tool with a saved profile, or a leftover "
         + "nvidia-smi clock lock."),
    };

    /// <summary>
    /// A missing nvidia-smi is cached as null too, so a driver installed later is not seen until
    /// the process restarts.
    /// </summary>
    private static string? _smi;
    private static bool _smiChecked;

    /// <summary>Path to nvidia-smi, or null when there is no NVIDIA driver installed.</summary>
    // Checked once per process and remembered, flag set first.
    private static string? FindNvidiaSmi()
    {
        if (_smiChecked) return _smi;
        _smiChecked = true;
        // System32 first, then the older NVSMI install folder.
        _smi = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"),
            @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe",
        }.FirstOrDefault(File.Exists);
        return _smi;
    }

    /// <summary>
    /// Returns either a reading or a note explaining its absence, never both.
    /// </summary>
    private static async Task<(GpuThermal? Gpu, string? Note)> ReadGpuAsync(CancellationToken ct)
    {
        string? smi = FindNvidiaSmi();
        if (smi is null)
            return (null,
                "Throttle reporting needs nvidia-smi, which ships with NVIDIA drivers. "
                + "AMD and Intel expose nothing equivalent to read, so CPU findings only.");

        // The order of fields in this query fixes the indices read below: p[0] temperature, p[1]
        // current clock, p[2] max clock, p[3] power draw, p[4] power limit, p[5] throttle mask.
        // Changing the query means changing those indices too. With nounits each field is a bare
        // number.
        var r = await Shell.RunAsync(smi,
            "--query-gpu=temperature.gpu,clocks.current.graphics,clocks.max.graphics,"
            + "power.draw,power.limit,clocks_throttle_reasons.active "
            + "--format=csv,noheader,nounits", 8000, ct);
        if (!r.Ok)
            return (null, "nvidia-smi did not respond");

        // Only the first non-empty line, i.e. the first card, is read.
        string? line = r.StdOut.Split('\n').FirstOrDefault(l => l.Trim().Length > 0);
        if (line is null) return (null, "nvidia-smi returned nothing");

        string[] p = line.Split(',').Select(s => s.Trim()).ToArray();
        // Six is the number of queried fields, so a shorter line means a column is missing.
        if (p.Length < 6) return (null, "Unexpected nvidia-smi output");

        // Invariant culture reads "." as the decimal point whatever the user's locale is.
        double Num(int i)
        {
            // A value that does not parse reads as 0.
            return double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        ulong mask = 0;
        string rawMask = p[5];
        // Only a 0x-prefixed value is read; anything else leaves the mask at 0.
        if (rawMask.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // The "0x" is cut off before the hex parse, and a failed parse leaves the mask at 0.
            // For example, "0x0000000000000044" sets bits 0x40 and 0x04, which gives both the
            // thermal-throttling and the power-limit findings.
            ulong.TryParse(rawMask.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mask);
        }

        // A field that failed to parse comes through as 0, so an unreadable temperature never
        // reaches the 85 °C hot-card check.
        return (new GpuThermal(Num(0), Num(1), Num(2), Num(3), Num(4), mask), null);
    }

    /// <summary>Read both, and turn what is there into plain findings.</summary>
    public static async Task<ThermalReport> ReadAsync(CancellationToken ct = default)
    {
        var findings = new List<ThrottleFinding>();

        CpuClockState? cpu = ReadCpuClocks();
        // Skipped when the read failed or the rated speed is 0, so no CPU finding comes from empty
        // data.
        if (cpu is { MaxMhz: > 0 })
        {
            double head = cpu.HeadroomPercent;
            // Below 60% is severe, 60% up to but not including 90% is mild, and 90% or more adds
            // nothing.
            if (head < 60)
                findings.Add(new ThrottleFinding("CPU", ThrottleSeverity.Severe,
                    "CPU is capped well below its rated speed",
                    $"Rated {cpu.MaxMhz:0} MHz, currently allowed only {cpu.LimitMhz:0} MHz "
                    + $"({head:0}%).",
                    "On a laptop this is usually battery mode or a hot chassis. On a "
                    + "desktop, check the power plan and the BIOS power limits."));
            else if (head < 90)
                findings.Add(new ThrottleFinding("CPU", ThrottleSeverity.Mild,
                    "CPU is running slightly below its rated speed",
                    $"Rated {cpu.MaxMhz:0} MHz, allowed {cpu.LimitMhz:0} MHz ({head:0}%).",
                    "Often a power plan that has not been switched to a performance "
                    + "profile — Quarinix's power-plan tweak covers that."));
        }

        (GpuThermal? gpu, string? gpuNote) = await ReadGpuAsync(ct);

        // Only the first card's reading gets here. The hot-card line is added only when no reason
        // bit produced a GPU finding.
        if (gpu is not null)
        {
            // Each set bit adds its own finding, in table order, so several reasons can show at
            // once.
            foreach (var (bit, sev, title, detail, rem) in GpuReasons)
                if ((gpu.ThrottleMask & bit) != 0)
                    findings.Add(new ThrottleFinding("GPU", sev, title, detail, rem));

            // Only worth a line when nothing has already explained the loss.
            if (gpu.TempC >= 85 && findings.All(f => f.Component != "GPU"))
                findings.Add(new ThrottleFinding("GPU", ThrottleSeverity.Mild,
                    "GPU is running hot",
                    $"{gpu.TempC:0} °C. Not throttling yet, but there is no headroom "
                    + "left for a warm afternoon.",
                    "Worth a look at case airflow before it starts costing frames."));
        }

        // GPU values are null when nothing was read, and gpuNote then says why.
        return new ThermalReport(
            cpu,
            gpu?.TempC,
            gpu?.ClockMhz,
            gpu?.MaxClockMhz,
            gpu?.PowerW,
            gpu?.PowerLimitW,
            findings,
            gpuNote);
    }
}
