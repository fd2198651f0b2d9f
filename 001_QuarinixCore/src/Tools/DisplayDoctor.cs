using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>
/// Is your panel actually showing you what your PC rendered?
///
/// This is the single most common FPS leak and almost nobody checks it. A 144Hz
/// monitor sitting on 60Hz throws away every other frame regardless of what the
/// GPU produced, and a monitor running below its native resolution is being
/// scaled, which both caps refresh and makes a competitive game soft.
///
/// Everything here is read from Windows directly.
/// </summary>
public static class DisplayDoctor
{
    [DllImport("shcore.dll")]
    private static extern int GetScaleFactorForMonitor(nint hMon, out int scale);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint flags);

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// Field order and int width must match the Win32 POINT, which is passed by value.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }

    // Quarinix runs asInvoker, so we ask about the monitor each window is actually
    // on rather than asking for the primary and guessing everywhere else.
    private static int ScaleAt(int x, int y)
    {
        // Any interop failure, such as shcore being unavailable, also falls back to 100.
        try
        {
            // GetScaleFactorForMonitor returns an HRESULT, so zero means success. The point is
            // nudged one pixel inside the monitor's top-left corner, and DEFAULTTONEAREST still
            // yields a monitor if it lands in a gap.
            var hr = GetScaleFactorForMonitor(
                MonitorFromPoint(new POINT { X = x + 1, Y = y + 1 }, MONITOR_DEFAULTTONEAREST),
                out var s);
            // A failed call or a non-positive factor reads as 100%, meaning no scaling, so scaling
            // is never flagged from bad data.
            return hr == 0 && s > 0 ? s : 100;
        }
        catch { return 100; }
    }

    public static DisplayReport Run()
    {
        var monitors = new List<MonitorReport>();
        var flags = new List<HealthItem>();

        foreach (var d in DisplayHelper.All())
        {
            var scale = ScaleAt(d.PositionX, d.PositionY);
            var (level, headline) = Judge(d, scale);

            monitors.Add(new MonitorReport(
                d.DeviceName,
                string.IsNullOrWhiteSpace(d.FriendlyName) ? d.DeviceName : d.FriendlyName,
                d.Primary,
                d.Current.Width, d.Current.Height, d.Current.Hz,
                d.BestAtCurrentResolution.Hz,
                d.MaxWidth, d.MaxHeight,
                d.BitDepth, scale, d.AvailableHz,
                level, headline));

            // Only this condition is Bad, and the summary below quotes the first Bad detail
            // verbatim.
            if (d.RunningBelowMax)
            {
                // The device name suffix keeps ids unique when several monitors raise the same
                // finding.
                flags.Add(new HealthItem("hz-" + d.DeviceName, HealthLevel.Bad,
                    $"{Short(d)} is running at {d.Current.Hz}Hz",
                    $"This panel can do {d.BestAtCurrentResolution.Hz}Hz at its current resolution. Every frame " +
                    $"your PC renders past {d.Current.Hz} is being thrown away before you see it — this is the " +
                    "largest single thing on this screen, and it is one click.",
                    null));
            }

            // Checked before BelowNativeResolution so a high-refresh mode never also gets the
            // stretching warning. Judge keeps the same order.
            if (d.TradedResolutionForSpeed)
            {
                // Not a leak — this is how these panels work and it suits a shooter. Say so,
                // because "you're below your native resolution" is what the other branch
                // prints and for a high-refresh panel that advice is exactly wrong.
                flags.Add(new HealthItem("dual-" + d.DeviceName, HealthLevel.Info,
                    $"{Short(d)} is in its high-refresh mode",
                    $"{d.Current.Width}x{d.Current.Height} at {d.Current.Hz}Hz instead of {d.MaxWidth}x{d.MaxHeight} at {d.BestHzAtNative}Hz. That is the trade this panel " +
                    "offers and it is the right one for a shooter — nothing to fix, just be aware the desktop is not at the panel's own resolution.",
                    null));
            }
            else if (d.BelowNativeResolution)
            {
                flags.Add(new HealthItem("res-" + d.DeviceName, HealthLevel.Warning,
                    $"{Short(d)} is below its native resolution",
                    $"Running {d.Current.Width}x{d.Current.Height} on a {d.MaxWidth}x{d.MaxHeight} panel, " +
                    $"and it gains no refresh rate for it — {d.MaxWidth}x{d.MaxHeight} also runs at {d.BestHzAtNative}Hz. The monitor is stretching every pixel to fit, which is why the " +
                    "desktop looks soft. If you dropped the resolution for frames, do it inside the game instead: it renders lower and still outputs at the panel's own resolution.",
                    null));
            }

            // Anything under 32-bit counts as reduced, for example 16-bit.
            if (d.BitDepth < 32)
            {
                flags.Add(new HealthItem("depth-" + d.DeviceName, HealthLevel.Warning,
                    $"{Short(d)} is at {d.BitDepth}-bit colour",
                    "Windows has this output at reduced colour depth, which shows up as banding in dark scenes — exactly where you are trying to spot someone.",
                    null));
            }

            // The scaling note is raised only for the primary output, while Judge still mentions
            // scaling on any monitor's headline.
            if (scale > 100 && d.Primary)
            {
                flags.Add(new HealthItem("scale-" + d.DeviceName, HealthLevel.Info,
                    $"Desktop scaling is {scale}%",
                    "Not a frame cost, but worth knowing: some older games read the scaled desktop size and end up rendering at the wrong resolution or refusing to go properly fullscreen.",
                    null));
            }
        }

        // Mixing refresh rates across outputs is a real cause of stutter and
        // people who play in VR run two screens plus a headset all the time.
        var rates = monitors.Select(m => m.Hz).Distinct().ToList();
        if (monitors.Count > 1 && rates.Count > 1)
        {
            var ordered = rates.OrderByDescending(r => r).Select(r => r + "Hz").ToList();
            // Rates 165, 144 and 60 become "165Hz, 144Hz and 60Hz". Two rates give "144Hz and
            // 60Hz". Distinct means two 144Hz screens never trigger this.
            var list = string.Join(", ", ordered.Take(ordered.Count - 1))
                       + " and " + ordered[^1];
            flags.Add(new HealthItem("mixed-hz", HealthLevel.Warning,
                "Your monitors are on different refresh rates",
                $"{list}. Windows has to compose for all of them at once, and on several drivers that shows up as micro-stutter on the fastest screen while a slower one is displaying anything at all. Matching them, or unplugging the extra screens while you play, is worth a benchmark either way.",
                null));
        }

        // Prefer the gaming screen for the headline — your desktop monitor being
        // a lazy 60Hz is not the thing this page is about.
        var gaming = monitors.Count == 0
            ? null
            : monitors.OrderByDescending(m => m.Hz).First();

        // Any Bad flag wins the summary. Otherwise it describes the fastest monitor, and the
        // null-forgiving operator holds because Count > 0 here.
        var summary = monitors.Count == 0
            ? "No display could be read."
            : flags.Any(f => f.Level == HealthLevel.Bad)
                ? flags.First(f => f.Level == HealthLevel.Bad).Detail
                : $"{gaming!.Hz}Hz at {gaming.Width}x{gaming.Height}" +
                  (monitors.Count > 1 ? $" across {monitors.Count} monitors" : "") +
                  ". Nothing is being thrown away between your GPU and your eyes.";

        // The verdict is true only when the fastest attached monitor runs at 120Hz or more. With
        // no monitors it is false.
        return new DisplayReport(monitors, flags, summary, gaming is not null && gaming.Hz >= 120);
    }

    private static string Short(DisplayStatus d)
        => string.IsNullOrWhiteSpace(d.FriendlyName) ? d.DeviceName : d.FriendlyName;

    private static (HealthLevel, string) Judge(DisplayStatus d, int scale)
    {
        if (d.RunningBelowMax)
            return (HealthLevel.Bad, $"Stuck at {d.Current.Hz}Hz — this panel can do {d.BestAtCurrentResolution.Hz}Hz.");
        // Not a leak — the trade dual-mode panels are built around. Say so rather than
        // implying the screen is underachieving.
        if (d.TradedResolutionForSpeed)
            return (
                HealthLevel.Good,
                $"High-refresh mode — {d.Current.Hz}Hz instead of {d.BestHzAtNative}Hz at full resolution.");
        if (d.BelowNativeResolution)
            return (HealthLevel.Warning, $"Below the panel's own {d.MaxWidth}x{d.MaxHeight} — everything is being stretched.");
        if (d.BitDepth < 32)
            return (HealthLevel.Warning, $"{d.BitDepth}-bit colour. Expect banding in dark scenes.");
        if (scale > 100)
            return (HealthLevel.Info, $"At its best mode, scaled to {scale}%.");

        return (HealthLevel.Good, $"At its best mode — {d.Current.Hz}Hz, nothing left on the table.");
    }

    /// <summary>One click off 60Hz is most of what this page is for, so it is a real button.</summary>
    public static (bool ok, string message) SetMax(string deviceName)
    {
        // Monitors are re-enumerated so a display unplugged since Run is caught rather than acted
        // on. The name match ignores case.
        var d = DisplayHelper.All().FirstOrDefault(x => x.DeviceName.Equals(deviceName, System.StringComparison.OrdinalIgnoreCase));
        if (d is null) return (false, "That display is no longer attached.");

        var hz = d.BestAtCurrentResolution.Hz;
        // A mode already at its best counts as success and changes nothing.
        if (hz <= d.Current.Hz) return (true, $"Already at {d.Current.Hz}Hz, which is the fastest this mode offers.");

        var err = DisplayHelper.SetRefreshRate(d.DeviceName, hz);
        // A null error string from SetRefreshRate means the change went through.
        return err is null ? (true, $"{Short(d)} moved from {d.Current.Hz}Hz to {hz}Hz.") : (false, err);
    }
}
