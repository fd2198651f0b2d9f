using Quarinix.Core.Win;
using Microsoft.Win32;

namespace Quarinix.Core.Tweaks;

/// <summary>
/// A toast or a tile flipping over on top of an exclusive-fullscreen game costs a frame
/// at best and knocks the game out of fullscreen at worst — which on a lot of
/// driver/monitor combinations is the "mysterious black flash" people blame on cables.
/// Everything here is under Settings → System → Notifications / Personalisation / Lock screen.
/// </summary>
public sealed class NotificationsTweak : TweakBase
{
    /// <summary>
    /// Both keys live under HKCU, so only the current user's notifications and suggestions change.
    /// </summary>
    private const string Push = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
    private const string Content = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";

    public override string Id => "notifications-off";
    public override string Name => "Silence Windows notifications and tips";
    public override TweakCategory Category => TweakCategory.System;
    public override Impact Impact => Impact.Low;

    public override string Explanation =>
        "A notification that slides in over a fullscreen game costs a frame at best, and on some " +
        "driver and monitor combinations it flips the game out of exclusive fullscreen entirely — " +
        "which is the sudden black flash people blame on their cable. " +
        "This turns off toasts, the lock-screen 'tips' and the suggested-app panels. Alarms and your " +
        "own apps' sounds are unaffected.";

    /// <summary>
    /// All five are DWord 0. Value names are matched exactly, so a misspelt SubscribedContent name
    /// creates a new, separate value instead of failing.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new[]
    {
        new RegWrite(RegRoot.HKCU, Push, "ToastEnabled",                    RegistryValueKind.DWord, 0u),
        new RegWrite(RegRoot.HKCU, Content, "SubscribedContent-338389Enabled", RegistryValueKind.DWord, 0u),
        new RegWrite(RegRoot.HKCU, Content, "SubscribedContent-338393Enabled", RegistryValueKind.DWord, 0u),
        new RegWrite(RegRoot.HKCU, Content, "SubscribedContent-353694Enabled", RegistryValueKind.DWord, 0u),
        new RegWrite(RegRoot.HKCU, Content, "SystemPaneSuggestionsEnabled",    RegistryValueKind.DWord, 0u),
    };
}
