using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// Three memory-manager switches with a known effect on frame pacing.
///
/// DisablePagingExecutive keeps the kernel and driver code pinned in physical memory. On a
/// machine where it gets paged out, the next frame stalls until the disk returns it — which
/// is exactly the kind of hitch that shows up once after a minute and not again for an hour.
///
/// LargeSystemCache and ClearPageFileAtShutdown are the usual cargo cult; both are off here
/// because LargeSystemCache shifts the balance toward file servers.
/// </summary>
public sealed class MemoryManagementTweak : TweakBase
{
    private const string Key = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

    public override string Id => "mem-management";
    public override string Name => "Keep kernel and drivers in RAM";
    public override TweakCategory Category => TweakCategory.System;
    public override Impact Impact => Impact.Medium;
    public override bool RequiresReboot => true;

    public override string Explanation =>
        "Windows is allowed to page parts of the kernel and of your drivers out to disk when memory " +
        "gets tight. When a frame then needs that code back, the game stops until the disk answers — " +
        "which is what a one-off 200 ms hitch usually is. This pins that code in RAM and turns off the " +
        "shutdown-time page file wipe that adds a minute to every restart. Only worth it with 16 GB or more installed.";

    /// <summary>
    /// Only DisablePagingExecutive is turned on. The other two are written as 0 explicitly, so a 1
    /// left by something else is reset. ClearPageFileAtShutdown=0 is the restart-time saving the
    /// Explanation mentions.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new[]
    {
        new RegWrite(RegRoot.HKLM, Key, "DisablePagingExecutive",  RegistryValueKind.DWord, 1u),
        new RegWrite(RegRoot.HKLM, Key, "ClearPageFileAtShutdown", RegistryValueKind.DWord, 0u),
        new RegWrite(RegRoot.HKLM, Key, "LargeSystemCache",        RegistryValueKind.DWord, 0u),
    };
}
