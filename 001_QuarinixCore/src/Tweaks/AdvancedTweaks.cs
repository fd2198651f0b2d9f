/*
 * Builds per-game registry values under the current user's hive, each keyed by the game's
 * executable path as the value name. Both tweaks return no writes when the context carries no
 * game. The fullscreen tweak reads the existing value first and merges its flag into it, so other
 * compatibility flags already set for that executable are kept. The GPU tweak writes a fixed
 * string.
 */
using Microsoft.Win32;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tweaks;

// ──────────────────────────────────────────────────────────────
// Game Fullscreen Optimizations OFF (per-game AppCompat layer)
// ──────────────────────────────────────────────────────────────
public sealed class GameFullscreenOptTweak : TweakBase
{
    const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    public override string Id => "game-fso-off";
    public override string Name => "Disable Fullscreen Optimizations for the game";
    public override TweakCategory Category => TweakCategory.Display;
    public override string Explanation =>
        "When a game goes 'exclusive fullscreen', Windows quietly routes it through the desktop compositor anyway. "
      + "That costs roughly one frame of latency and makes some engines hitch. Turning it off gives the game real control of the display. "
      + "Little difference if you play borderless.";
    public override Impact Impact => Impact.Medium;
    public override bool RequiresGame => true;
    public override bool RequiresAdmin => false;

    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx)
    {
        if (ctx.Game is null) return Array.Empty<RegWrite>();

        // A missing value becomes "~", so a game with no existing layers ends up as "~
        // DISABLEDXMAXIMIZEDWINDOWEDMODE". Example: "HIGHDPIAWARE" splits to one flag, then "~" is
        // inserted in front and the flag appended, giving "~ HIGHDPIAWARE
        // DISABLEDXMAXIMIZEDWINDOWEDMODE".
        var existing = RegistryHelper.ReadString(RegRoot.HKCU, Layers, ctx.Game.ExePath) ?? "~";
        var flags = existing.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Both Contains checks make a second run produce the same string, so applying twice does
        // not duplicate flags.
        if (!flags.Contains("~")) flags.Insert(0, "~");
        // DISABLEDXMAXIMIZEDWINDOWEDMODE is the one that targets Fullscreen Optimizations specifically
        if (!flags.Contains("DISABLEDXMAXIMIZEDWINDOWEDMODE")) flags.Add("DISABLEDXMAXIMIZEDWINDOWEDMODE");

        return new RegWrite[]
        {
            new(RegRoot.HKCU, Layers, ctx.Game.ExePath, RegistryValueKind.String, string.Join(' ', flags)),
        };
    }
}

// ──────────────────────────────────────────────────────────────
// GPU preference = High performance (per-game)
// ──────────────────────────────────────────────────────────────
public sealed class GameGpuPreferenceTweak : TweakBase
{
    const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";

    public override string Id => "game-gpu-preference";
    public override string Name => "Force the game onto the discrete GPU";
    public override TweakCategory Category => TweakCategory.Gpu;
    public override string Explanation =>
        "Laptops — and some desktops — have two GPUs, and Windows decides which one a game gets. "
      + "It picks wrong surprisingly often, leaving your game on the integrated chip. This pins it to the high performance GPU. "
      + "No effect on single-GPU machines.";
    public override Impact Impact => Impact.VeryHigh;
    public override bool RequiresGame => true;
    public override bool RequiresAdmin => false;

    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx)
    {
        if (ctx.Game is null) return Array.Empty<RegWrite>();
        // The whole value is replaced rather than merged, so any other setting stored in this
        // exe's string is dropped.
        return new RegWrite[]
        {
            new(RegRoot.HKCU, Key, ctx.Game.ExePath, RegistryValueKind.String, "GpuPreference=2;"),
        };
    }
}
