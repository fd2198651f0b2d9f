using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// The keyboard/mouse class drivers hold at most 100 reports before they are forced to
/// throw one away. At 125 Hz that was fine. At 1000 Hz a full queue is 100 ms of lag; at
/// 8000 Hz it is 12 ms, so a single frame spike or a 16 ms Windows timer stall is enough
/// to lose movement the mouse already reported. 200 costs a few kilobytes of non-paged pool.
/// </summary>
public sealed class InputBufferTweak : TweakBase
{
    private const string MouClass = @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters";
    private const string KbdClass = @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters";

    public override string Id => "input-buffer";
    public override string Name => "Deepen the mouse and keyboard buffers";
    public override TweakCategory Category => TweakCategory.Input;
    public override Impact Impact => Impact.Low;
    public override bool RequiresReboot => true;

    public override string Explanation =>
        "The mouse driver holds 100 reports before it has to throw one away. That was plenty for a " +
        "125 Hz mouse; a 1000 Hz mouse fills it in a tenth of a second and an 8000 Hz mouse in twelve " +
        "milliseconds, so one frame spike is enough to lose movement you actually made. " +
        "This raises both buffers to 200. It costs a few kilobytes of non-paged memory and nothing else.";

    /// <summary>
    /// 200 doubles the 100-report queue. At 1000 Hz it now holds 200 ms of reports, and at 8000 Hz
    /// 25 ms instead of 12.5 ms. Mouse and keyboard get the same depth.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new[]
    {
        new RegWrite(RegRoot.HKLM, MouClass, "MouseDataQueueSize",    RegistryValueKind.DWord, 200u),
        new RegWrite(RegRoot.HKLM, KbdClass, "KeyboardDataQueueSize", RegistryValueKind.DWord, 200u),
    };
}
