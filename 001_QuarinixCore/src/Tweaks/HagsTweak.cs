using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// Hardware-Accelerated GPU Scheduling moves frame queue management from the CPU driver
/// thread onto the GPU scheduler.
/// Requires Windows 10 2004+, an NVIDIA GTX 10-series or newer / AMD RX 5000 or newer,
/// and a reboot.
/// </summary>
public sealed class HagsTweak : TweakBase
{
    private const string Key = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    public override string Id => "hags-on";
    public override string Name => "Hardware-Accelerated GPU Scheduling";
    public override TweakCategory Category => TweakCategory.Gpu;
    public override Impact Impact => Impact.Medium;
    public override bool RequiresReboot => true;

    public override string Explanation =>
        "Hands frame queue management from the CPU driver thread to the GPU itself, cutting CPU " +
        "overhead and shaving a little input lag. Works on NVIDIA GTX 10-series and newer, " +
        "AMD RX 5000 and newer. Needs a reboot to take effect.";

    /// <summary>
    /// 2 is the only value DetectAsync reports as Enabled. Writing anything else would leave the
    /// tweak showing Disabled after apply.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) =>
        new[] { new RegWrite(RegRoot.HKLM, Key, "HwSchMode", RegistryValueKind.DWord, 2u) };

    public override Task<TweakState> DetectAsync(TweakContext ctx)
    {
        // An existing HwSchMode decides the state by itself. Only a missing value falls through to
        // the DriverModelSupport check.
        var v = RegistryHelper.ReadDword(RegRoot.HKLM, Key, "HwSchMode");
        if (v is not null)
            return Task.FromResult(v == 2u
                ? new TweakState(true, "Enabled", null)
                : new TweakState(false, "Disabled", null));

        // HwSchMode is written the first time the user touches Settings → System → Display →
        // Graphics. Vanilla Windows does not create it at all.
        var supported = RegistryHelper.ReadDword(RegRoot.HKLM, Key, "DriverModelSupport");
        // A missing HwSchMode always reports not enabled. DriverModelSupport only picks the
        // summary text and never flips Enabled.
        return Task.FromResult(new TweakState(
            false,
            supported is null ? "Never configured" : "Disabled (Windows default)",
            "If the toggle still does not appear in Windows Settings afterwards, your GPU driver does not support it"));
    }
}
