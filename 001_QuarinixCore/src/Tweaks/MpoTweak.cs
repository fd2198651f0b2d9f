using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// OverlayTestMode=5 tells DWM to stop using hardware overlay planes. Rotten NVIDIA driver
/// and MPO combinations are a well-known source of rhythmic screen flicker and
/// micro-stutter, especially on multi-monitor setups with different refresh rates.
/// </summary>
public sealed class MpoTweak : TweakBase
{
    public override string Id => "mpo-off";
    public override string Name => "Disable Multi-Plane Overlay (stutter fix)";
    public override TweakCategory Category => TweakCategory.Gpu;
    public override Impact Impact => Impact.Medium;
    public override bool RequiresReboot => true;

    public override string Explanation =>
        "MPO is the usual suspect behind rhythmic screen flicker and micro-stutter, especially with " +
        "multiple monitors running different refresh rates. Turning it off makes frame pacing " +
        "visibly steadier. Needs a reboot.";

    /// <summary>
    /// Machine-wide under HKLM, so every user and every monitor loses overlay planes, not just the
    /// game.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new[]
    {
        new RegWrite(RegRoot.HKLM, @"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", RegistryValueKind.DWord, 5u),
    };
}
