using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// TdrDelay is how long Windows waits for the GPU to answer before it decides the driver
/// has hung and resets it. Two seconds is enough for a normal frame and far too tight
/// when a heavy server is streaming in a thousand new textures — which shows up as a
/// "Display driver stopped responding" black screen that has nothing to do with overheating.
/// </summary>
public sealed class GpuTdrTweak : TweakBase
{
    /// <summary>
    /// HagsTweak writes to this same key, but the two tweaks touch different values.
    /// </summary>
    private const string Key = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    public override string Id => "gpu-tdr";
    public override string Name => "Give the GPU driver longer before Windows resets it";
    public override TweakCategory Category => TweakCategory.Gpu;
    public override Impact Impact => Impact.Medium;
    public override bool RequiresReboot => true;

    public override string Explanation =>
        "Windows gives the graphics driver two seconds to answer; miss it and Windows resets the driver, " +
        "which is the black screen with \"Display driver stopped responding\". Two seconds is generous for " +
        "a normal frame and far too tight when a heavy server drops a thousand new textures on you at once, " +
        "so a load spike gets treated as a crash. This raises the limit to ten seconds. A real driver hang " +
        "still recovers — it just takes longer to notice one.";

    /// <summary>
    /// Both values are seconds. 10u gives the ten-second limit the Explanation promises, against
    /// the two-second figure it describes. They are raised together so the two limits stay equal.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new[]
    {
        new RegWrite(RegRoot.HKLM, Key, "TdrDelay",    RegistryValueKind.DWord, 10u),
        new RegWrite(RegRoot.HKLM, Key, "TdrDdiDelay", RegistryValueKind.DWord, 10u),
    };
}
