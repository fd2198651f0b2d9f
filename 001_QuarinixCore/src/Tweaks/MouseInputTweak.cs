/*
 * Turns off mouse acceleration and quiets the Sticky Keys, Filter Keys and Toggle Keys prompts by
 * handing TweakBase a fixed list of six string values under HKCU, all written as strings with no
 * game required.
 */
using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// Mouse acceleration off, plus the flags that stop Sticky Keys, Filter Keys and
/// Toggle Keys nagging during matches.
/// All current-user; no admin needed.
/// </summary>
public sealed class MouseInputTweak : TweakBase
{
    /// <summary>
    /// Path is relative; the HKCU root comes from each RegWrite, not from this constant.
    /// </summary>
    private const string Mouse        = @"Control Panel\Mouse";
    /// <summary>
    /// Base path only; Writes appends the StickyKeys, Keyboard Response and ToggleKeys subkeys to
    /// it.
    /// </summary>
    private const string Accessibility = @"Control Panel\Accessibility";

    public override string Id => "mouse-input";
    public override string Name => "Raw mouse input & no accidental Sticky Keys";
    public override TweakCategory Category => TweakCategory.Input;
    public override Impact Impact => Impact.Low;
    /// <summary>
    /// Every write below targets HKCU, so false holds only while no HKLM entry is added.
    /// </summary>
    public override bool RequiresAdmin => false;

    public override string Explanation =>
        "'Enhance pointer precision' is mouse acceleration: the same physical flick moves your " +
        "crosshair a different distance depending on how fast you moved. Turning it off makes aim " +
        "repeatable — the single most useful setting for any shooter. This also stops Sticky Keys " +
        "and Filter Keys from popping up mid-match when you hold Shift.";

    /// <summary>
    /// Ignores ctx, so the same six writes apply with or without a detected game.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new[]
    {
        new RegWrite(RegRoot.HKCU, Mouse, "MouseSpeed",      RegistryValueKind.String, "0"),
        new RegWrite(RegRoot.HKCU, Mouse, "MouseThreshold1", RegistryValueKind.String, "0"),
        new RegWrite(RegRoot.HKCU, Mouse, "MouseThreshold2", RegistryValueKind.String, "0"),

        new RegWrite(RegRoot.HKCU, $@"{Accessibility}\StickyKeys",        "Flags", RegistryValueKind.String, "506"),
        new RegWrite(RegRoot.HKCU, $@"{Accessibility}\Keyboard Response", "Flags", RegistryValueKind.String, "122"),
        new RegWrite(RegRoot.HKCU, $@"{Accessibility}\ToggleKeys",        "Flags", RegistryValueKind.String, "58"),
    };
}
