/*
 * Declares one tweak made only of registry writes: five values under the user's GameConfigStore
 * key, one machine-wide GameDVR policy under HKLM, and three user GameBar values. Not every value
 * is zero; the two honor flags, the FSE behavior mode and AutoGameModeEnabled are set to nonzero
 * numbers.
 */
using Microsoft.Win32;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tweaks;

// Xbox Game Bar / GameDVR. Disabling it removes the background recorder that
// listens on every fullscreen game even when you are not recording.
public sealed class GameDvrTweak : TweakBase
{
    public override string Id => "gamedvr-off";
    public override string Name => "Disable Xbox Game Bar & GameDVR";
    public override TweakCategory Category => TweakCategory.System;
    public override string Explanation =>
        "Windows keeps a background recording pipeline attached to your game at all times, even if you never press record. "
      + "It typically costs 3-10% of your frames for nothing. "
      + "The only thing you lose is the Win+G capture overlay.";
    public override Impact Impact => Impact.High;

    /// <summary>
    /// The single HKLM entry sits among HKCU entries, so this list touches both the machine and the
    /// current user. AutoGameModeEnabled is set to 1, while the other two GameBar values are set to
    /// 0.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new RegWrite[]
    {
        new(RegRoot.HKCU, @"System\GameConfigStore", "GameDVR_Enabled",                  RegistryValueKind.DWord, 0u),
        new(RegRoot.HKCU, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode",          RegistryValueKind.DWord, 2u),
        new(RegRoot.HKCU, @"System\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", RegistryValueKind.DWord, 1u),
        new(RegRoot.HKCU, @"System\GameConfigStore", "GameDVR_DXGIHonorFSEWindowsCompatible", RegistryValueKind.DWord, 1u),
        new(RegRoot.HKCU, @"System\GameConfigStore", "GameDVR_EFSEFeatureFlags",         RegistryValueKind.DWord, 0u),

        new(RegRoot.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", RegistryValueKind.DWord, 0u),

        new(RegRoot.HKCU, @"Software\Microsoft\GameBar", "ShowStartupPanel",            RegistryValueKind.DWord, 0u),
        new(RegRoot.HKCU, @"Software\Microsoft\GameBar", "UseNexusForGameBarEnabled",   RegistryValueKind.DWord, 0u),
        new(RegRoot.HKCU, @"Software\Microsoft\GameBar", "AutoGameModeEnabled",         RegistryValueKind.DWord, 1u),
    };
}
