/*
 * Holds three tweaks: one suspends known background processes for a game session, one raises the
 * primary display to its highest refresh rate at the current resolution, and one declares two
 * machine-wide Edge policy values. The first two keep undo data in ctx.Snapshots under their Id.
 * ApplyAsync saves it before changing anything, and RevertAsync reads it back to undo the change.
 * The reaper records each suspended process's PID and name, so revert resumes only processes that
 * still match; the display tweak records the previous rate. Both run GateAsync first and return
 * its result when it is not null.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Quarinix.Core.Win;

namespace Quarinix.Core.Tweaks;

// ──────────────────────────────────────────────────────────────
// Background Reaper — suspend (not kill) background apps while you play
// ──────────────────────────────────────────────────────────────
public sealed class BackgroundReaperTweak : TweakBase
{
    // Apps that are never "gaming relevant" and routinely eat hundreds of MB of RAM,
    // CPU cache and scheduler time while you play. Suspending — not closing — keeps
    // their state, so Spotify still has your playlist and Chrome keeps its tabs.
    public static readonly string[] DefaultTargets =
    [
        // browsers
        "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi",
        // media people leave running
        "spotify",
        // cloud sync
        "OneDrive", "Dropbox", "GoogleDriveFS",
        // desktop shells
        "wallpaper32", "wallpaper64",
        // storefronts & launchers (not the running game)
        "steamwebhelper", "EpicGamesLauncher", "EpicWebHelper", "Battle.net", "EADesktop", "EABackgroundService",
        "GalaxyClient",
        // chat / meetings / productivity helpers
        "Teams", "ms-teams", "Slack", "Notion", "Skype", "WhatsApp", "Telegram", "CCXProcess", "AdobeIPCBroker",
        "Adobe Desktop Service", "CoreSync",
        // RGB / peripheral bloat
        "iCUE", "LGHUB", "LGHUB Updater", "Razer Synapse Service", "RzSDKService",
        "ArmouryCrate.Service", "ArmouryCrate.UserSessionHelper", "MSI Center", "NZXT CAM", "OpenRGB", "SignalRgb",
    ];

    // Voice / chat apps are only suspended when opted in via Settings —
    // suspension is exactly the behaviour that drops calls.
    public static readonly string[] ChatTargets = ["Discord", "TeamSpeak3", "ts3client_win64", "LINE", "Line"];

    // Never touched, even if someone adds them to the reap list.
    static readonly string[] HardProtected = new[]
    {
        "system", "idle", "csrss", "wininit", "winlogon", "services", "lsass", "smss", "svchost",
        "dwm", "explorer", "audiodg", "fontdrvhost", "ctfmon", "sihost", "taskhostw", "runtimebroker",
        "searchhost", "shellexperiencehost",
        // anticheat — suspending these gets you kicked
        "easyanticheat", "easyanticheat_eos", "beservice", "battleye", "vgc", "vgtray",
        "quarinix", "quarinix.app", "msmpeng", "securityhealthservice",
    };

    /// <summary>
    /// Supplies ReapChatApps, ExtraReap and NeverReap to Targets; when no config is passed, one is
    /// loaded with QuarinixConfig.Load at construction.
    /// </summary>
    readonly QuarinixConfig _config;

    public BackgroundReaperTweak(QuarinixConfig? config = null)
    {
        _config = config ?? QuarinixConfig.Load();
    }

    public override string Id => "background-reaper";
    public override string Name => "Suspend background apps while gaming";
    public override TweakCategory Category => TweakCategory.System;
    public override string Explanation =>
        "Pauses the apps that eat your machine while you play — browsers, Spotify, file sync, RGB software. "
      + "It suspends rather than closes, so browser tabs survive and everything comes back exactly as it was when you stop. "
      + "Chat and voice apps like Discord are left alone by default; you can opt them in under Settings.";
    public override Impact Impact => Impact.Medium;
    public override bool RequiresAdmin => false;
    public override bool SessionScoped => true;

    /// <summary>
    /// Builds the reap list from the defaults, then the chat apps if opted in, then the user
    /// extras, all normalized and deduplicated case-insensitively. The exclusion set is applied
    /// last, so a name in NeverReap or HardProtected is dropped even if ExtraReap lists it. For
    /// example, ExtraReap "Explorer.exe" normalizes to "explorer" and is filtered out.
    /// </summary>
    IEnumerable<string> Targets()
    {
        IEnumerable<string> list = DefaultTargets;
        if (_config.ReapChatApps) list = list.Concat(ChatTargets);
        list = list.Concat(_config.ExtraReap);

        var never = new HashSet<string>(
            _config.NeverReap.Concat(HardProtected).Select(Norm), StringComparer.OrdinalIgnoreCase);
        return list.Select(Norm).Distinct(StringComparer.OrdinalIgnoreCase).Where(n => !never.Contains(n));
    }

    /// <summary>
    /// Example: " Chrome.exe " becomes "chrome" and "Battle.net" stays "battle.net"; ProcessName
    /// carries no ".exe", so targets are compared in this form.
    /// </summary>
    static string Norm(string s) =>
        (s.Trim() is var t && t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? t[..^4] : t).ToLowerInvariant();

    /// <summary>Running processes that match a target, excluding the game we just boosted.</summary>
    List<Process> FindVictims(TweakContext ctx)
    {
        var targets = new HashSet<string>(Targets(), StringComparer.OrdinalIgnoreCase);
        // The game's exe name is normalized so "Game.exe" compares equal to its ProcessName
        // "game"; with no game, gameName is null and no process name equals it.
        var gameName = ctx.Game is null ? null : Norm(ctx.Game.ExeName);
        var me = Environment.ProcessId;

        var found = new List<Process>();
        foreach (var p in Process.GetProcesses())
        {
            var name = p.ProcessName.ToLowerInvariant();
            // This process is always skipped, so the tool never suspends itself. Non-matching
            // Process objects are disposed here; the matching ones go to the caller, which must
            // dispose them.
            if (p.Id == me || name == gameName || !targets.Contains(name)) { p.Dispose(); continue; }
            found.Add(p);
        }
        return found;
    }

    public override Task<TweakState> DetectAsync(TweakContext ctx)
    {
        var victims = FindVictims(ctx);
        // Several processes with one name, such as multiple chrome processes, count once. The
        // detail shows at most the first 10 names alphabetically.
        var names = victims.Select(p => p.ProcessName).Distinct().OrderBy(s => s).ToList();
        foreach (var p in victims) p.Dispose();

        // A true state here means there is nothing left to suspend.
        if (names.Count == 0) return Task.FromResult(new TweakState(true, "Nothing worth suspending is running", null));
        return Task.FromResult(new TweakState(false,
            $"{names.Count} app(s) can be suspended",
            string.Join(", ", names.Take(10))));
    }

    public override async Task<TweakResult> ApplyAsync(TweakContext ctx)
    {
        var g = await GateAsync(ctx);
        if (g is not null) return g;

        var victims = FindVictims(ctx);
        if (victims.Count == 0) return TweakResult.Already(Id, "Nothing worth suspending is running");

        // The PID and name are captured before suspension, while the Process objects are still
        // open.
        var planned = victims.Select(p => new Suspended(p.Id, p.ProcessName)).ToList();

        // Merge with what an interrupted earlier session left behind, so Restore can still
        // bring those back too.
        var earlier = await ctx.Snapshots.LoadAsync<Snap>(Id);
        // Earlier records come first, so for a repeated PID GroupBy keeps the earlier entry.
        // Example: earlier [(100, chrome)] and planned [(100, chrome), (200, spotify)] merge to
        // [(100, chrome), (200, spotify)].
        var all = (earlier?.Items ?? []).Concat(planned)
                  .GroupBy(s => s.Pid).Select(g => g.First()).ToList();
        // The snapshot is written before any process is suspended, so if the loop is interrupted
        // Restore still has every PID it may need to resume.
        await ctx.Snapshots.SaveAsync(Id, new Snap(all));

        int ok = 0;
        foreach (var p in victims)
        {
            // Each Process is disposed whether or not suspension succeeded. ok counts only
            // successes, and any nonzero count is reported as success even if some processes could
            // not be suspended.
            if (ProcessHelper.Suspend(p.Id)) ok++;
            p.Dispose();
        }

        return ok == 0
            ? TweakResult.Failed(Id, "Could not suspend anything (some apps need Administrator)")
            : TweakResult.Ok(Id, $"Suspended {ok} app(s) — they resume when you restore or exit the game", false);
    }

    public override async Task<TweakResult> RevertAsync(TweakContext ctx)
    {
        var snap = await ctx.Snapshots.LoadAsync<Snap>(Id);
        if (snap is null || snap.Items.Count == 0)
            return TweakResult.Nothing(Id, "Nothing to restore — never applied");

        int n = 0;
        foreach (var s in snap.Items)
        {
            try
            {
                // A PID can be reused by an unrelated process once the original exits, so the
                // stored name must match before resuming. A process that has exited makes
                // GetProcessById throw, and the catch skips that entry.
                using var p = Process.GetProcessById(s.Pid);
                if (!string.Equals(p.ProcessName, s.Name, StringComparison.OrdinalIgnoreCase))
                    continue;                           // that PID was recycled — do not touch it
            }
            catch { continue; }

            // Resume runs after the try block, once the Process used for the name check has been
            // disposed.
            if (ProcessHelper.Resume(s.Pid)) n++;
        }

        // The snapshot is cleared however many entries resumed, so entries that were skipped or
        // failed are not retried by a later revert.
        ctx.Snapshots.Clear(Id);
        return TweakResult.Reverted(Id, $"Resumed {n} app(s)", false);
    }

    /// <param name="Pid">Recorded at suspend time so Restore can verify the process was not replaced.</param>
    public sealed record Suspended(int Pid, string Name);
    /// <summary>
    /// Stored in the snapshot store; because of the merge in ApplyAsync, Items may hold entries
    /// from more than one apply.
    /// </summary>
    public sealed record Snap(List<Suspended> Items);
}

// ──────────────────────────────────────────────────────────────
// Display refresh rate → panel maximum
// ──────────────────────────────────────────────────────────────
public sealed class DisplayRefreshTweak : TweakBase
{
    public override string Id => "display-refresh";
    public override string Name => "Run the monitor at its maximum refresh rate";
    public override TweakCategory Category => TweakCategory.Display;
    public override string Explanation =>
        "Plenty of people buy a 144, 165 or 240Hz monitor and Windows quietly leaves it at 60Hz. "
      + "You then only ever see 60 frames a second no matter how many the GPU draws. "
      + "This sets the panel to the highest rate it reports at your current resolution.";
    public override Impact Impact => Impact.VeryHigh;
    public override bool RequiresAdmin => false;

    public override Task<TweakState> DetectAsync(TweakContext ctx)
    {
        var d = DisplayHelper.GetPrimary();
        if (d is null) return Task.FromResult(TweakState.Unknown("Could not read display information"));

        // The extra text lists every rate the panel reports, for example "Panel supports: 60Hz,
        // 144Hz".
        string extra = "Panel supports: " + string.Join(", ", d.AvailableHz.Select(h => h + "Hz"));
        // RunningBelowMax picks the state. Below the maximum, the message compares the current
        // rate with the best rate at the current resolution; otherwise the current mode is shown.
        return Task.FromResult(d.RunningBelowMax
            ? new TweakState(false, $"Running at {d.Current.Hz}Hz, capable of {d.BestAtCurrentResolution.Hz}Hz", extra)
            : new TweakState(true, $"{d.Current}", extra));
    }

    public override async Task<TweakResult> ApplyAsync(TweakContext ctx)
    {
        var g = await GateAsync(ctx);
        if (g is not null) return g;

        var d = DisplayHelper.GetPrimary();
        if (d is null) return TweakResult.Failed(Id, "Could not read display information");
        // Returning Already here means no snapshot is written when the rate is already at its
        // maximum.
        if (!d.RunningBelowMax) return TweakResult.Already(Id, $"Already at maximum ({d.Current})");

        // The old rate is saved before switching so RevertAsync can put it back. If the switch
        // fails, the snapshot is cleared, leaving nothing for revert to undo.
        await ctx.Snapshots.SaveAsync(Id, new Snap(d.Current.Hz));

        var error = DisplayHelper.SetRefreshRate(d.BestAtCurrentResolution.Hz);
        if (error is not null) { ctx.Snapshots.Clear(Id); return TweakResult.Failed(Id, error); }

        return TweakResult.Ok(Id, $"Display set to {d.BestAtCurrentResolution.Hz}Hz (was {d.Current.Hz}Hz)", false);
    }

    public override async Task<TweakResult> RevertAsync(TweakContext ctx)
    {
        var snap = await ctx.Snapshots.LoadAsync<Snap>(Id);
        if (snap is null) return TweakResult.Nothing(Id, "Nothing to restore — never applied");

        var error = DisplayHelper.SetRefreshRate(snap.Hz);
        // On failure the snapshot is kept, so revert can be tried again.
        if (error is not null) return TweakResult.Failed(Id, error);

        ctx.Snapshots.Clear(Id);
        return TweakResult.Reverted(Id, $"Display restored to {snap.Hz}Hz", false);
    }

    public sealed record Snap(int Hz);
}

// ──────────────────────────────────────────────────────────────
// Edge startup boost + background mode off
// ──────────────────────────────────────────────────────────────
public sealed class EdgePreloadTweak : TweakBase
{
    const string Policy = @"SOFTWARE\Policies\Microsoft\Edge";

    public override string Id => "edge-preload-off";
    public override string Name => "Stop Edge preloading in the background";
    public override TweakCategory Category => TweakCategory.System;
    public override string Explanation =>
        "Windows starts Edge at boot and keeps part of it running after you close the last window, so that the next launch feels instant. "
      + "On a gaming PC that is a few hundred megabytes and a set of background threads bought with your frames. "
      + "Edge still opens normally — it just stops running when nobody asked it to.";
    public override Impact Impact => Impact.Low;
    /// <summary>
    /// Both policy values are written under HKLM as DWord 0.
    /// </summary>
    protected override IReadOnlyList<RegWrite> Writes(TweakContext ctx) => new RegWrite[]
    {
        new(RegRoot.HKLM, Policy, "StartupBoostEnabled",    RegistryValueKind.DWord, 0u),
        new(RegRoot.HKLM, Policy, "BackgroundModeEnabled",  RegistryValueKind.DWord, 0u),
    };
}
