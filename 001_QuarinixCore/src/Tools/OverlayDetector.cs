using Quarinix.Core.Win;

namespace Quarinix.Core.Tools;

/// <summary>
/// Overlay inventory.
///
/// Every overlay hooks the game's frame: it intercepts present calls, draws
/// something extra, and those with networking or voice chat also handle
/// traffic. The cost is small per overlay and real in aggregate, and the worst
/// ones are the ones a player doesn't notice installing — "GeForce Experience
/// is running", "Discord is running", "the Xbox Game Bar opens when I touch
/// WIN+G". This shows the list, and says which of them are worth stopping.
///
/// Detection is by the executables that give an overlay away, which is more
/// reliable than trying to read what each overlay hooks.
/// </summary>
public static class OverlayDetector
{
    /// <summary>
    /// Catalogue entry. Id must be unique, because Close looks an entry up by the first exact,
    /// case-sensitive Id match. Processes lists the names a running instance can have.
    /// </summary>
    private sealed record Known(
        string Id, string Name, string[] Processes, Impact Cost,
        string What, string HowToTurnOff, bool CanClose);

    // The costs are judgements, and they are written down with their reasons in
    // the catalogue itself — a number nobody can challenge is a number nobody
    // trusts. A browser is not an overlay, but it is what most people believe
    // is slowing their game, so it belongs on the same screen.
    private static readonly Known[] Catalogue =
    {
        new("nvidia-overlay", "NVIDIA GeForce Experience overlay",
            new[] { "NVIDIA Share", "NVIDIA Overlay" },
            Impact.Medium,
            "ShadowPlay's in-game overlay. Instant Replay in particular records continuously, which costs frames even when you never save a clip.",
            "GeForce Experience → Settings → In-Game Overlay → off. Or in the NVIDIA app, Overlay → off.",
            CanClose: true),

        new("discord-overlay", "Discord overlay",
            new[] { "Discord", "DiscordPTB", "DiscordCanary" },
            Impact.Medium,
            "Draws the voice panel over the game by hooking it. Discord itself is harmless; the overlay is the part that costs frames.",
            "Discord → Settings → Game Overlay → turn off \"Enable in-game overlay\". You keep voice chat.",
            CanClose: false),

        new("xbox-gamebar", "Xbox Game Bar",
            new[] { "GameBar", "GameBarFTServer", "XboxGameBarWidgets" },
            Impact.Medium,
            "Windows' own overlay, on by default, running whether you use it or not.",
            "Settings → Gaming → Game Bar → off. Quarinix's Game DVR tweak covers the recording half of this.",
            CanClose: true),

        new("steam-overlay", "Steam overlay",
            new[] { "GameOverlayUI", "gameoverlayui" },
            Impact.Low,
            "Shift+Tab. Cheaper than most, but it is still a hook on every frame.",
            "Steam → Settings → In Game → uncheck the Steam Overlay. Per-game: right-click the game → Properties.",
            CanClose: false),

        new("rtss", "RivaTuner Statistics Server",
            new[] { "RTSS", "RTSSHooksLoader64" },
            Impact.Low,
            "The frame counter behind MSI Afterburner. Accurate and light, but it is an injected overlay — some anti-cheats dislike it.",
            "Close RTSS while you play competitive titles. Quarinix measures FPS without any overlay.",
            CanClose: true),

        new("obs", "OBS Studio",
            new[] { "obs64", "obs32" },
            Impact.High,
            "Screen capture and encoding while you play. On a single-GPU machine this is the largest cost on this list.",
            "Close it when you are not streaming, or move encoding to the GPU's dedicated encoder.",
            CanClose: true),

        new("msi-afterburner", "MSI Afterburner",
            new[] { "MSIAfterburner" },
            Impact.Low,
            "Monitoring and fan control. Light on its own; the cost is its RTSS overlay.",
            "Fine to leave running for fan curves — just turn its on-screen display off.",
            CanClose: false),

        new("razer", "Razer Cortex / Synapse overlay",
            new[] { "RazerCortex", "RazerCortex.Service" },
            Impact.Medium,
            "A \"game booster\" that also injects an overlay. It competes with Quarinix for the same settings and can undo them.",
            "Turn its Game Booster off if you are using Quarinix — two tools fighting over the same values helps nobody.",
            CanClose: true),

        new("epic-overlay", "Epic Games overlay",
            new[] { "EpicOverlayHelper", "EpicWebHelper" },
            Impact.Low,
            "The Epic launcher's social overlay.",
            "Epic Games Launcher → Settings → uncheck \"Enable Overlay\".",
            CanClose: true),

        new("browser", "Browser left open",
            new[] { "chrome", "msedge", "firefox", "opera", "brave" },
            Impact.Medium,
            "Not an overlay, but a browser with a video or a busy tab keeps the GPU awake and takes memory bandwidth from the game.",
            "Quarinix's background reaper can suspend it for the length of a session and wake it afterwards.",
            CanClose: false),
    };

    /// <summary>
    /// Everything from the catalogue that is currently running, with where it
    /// runs, worst first.
    /// </summary>
    public static List<OverlayFinding> Scan()
    {
        var found = new List<OverlayFinding>();

        // Results are collected in catalogue order. The sort at the end is stable, so overlays
        // with equal cost keep that order.
        foreach (var known in Catalogue)
        {
            foreach (var name in known.Processes)
            {
                // Only the first instance of a name is reported, so Pid is one of possibly several
                // processes. Close still stops all of them.
                var process = ProcessHelper.ByName(name).FirstOrDefault();
                if (process is null) continue;

                found.Add(new OverlayFinding(
                    known.Id, known.Name, process.ProcessName, process.Id,
                    known.Cost, known.What, known.HowToTurnOff, known.CanClose));

                // The first listed name that is running is the one reported. The order inside
                // Processes therefore decides which helper the finding shows.
                break; // one per overlay, whatever its helpers are called
            }
        }

        // This sorts by Impact's numeric value. "Worst first" holds only while higher-cost members
        // have larger values.
        return found.OrderByDescending(f => f.Cost).ToList();
    }

    /// <summary>
    /// Close one of them. Returns false with the reason when the overlay
    /// belongs to something the user will want back, or needs Administrator.
    /// </summary>
    public static (bool ok, string message) Close(string id)
    {
        var known = Catalogue.FirstOrDefault(k => k.Id == id);
        if (known is null)
            return (false, "Unknown overlay.");

        // Entries marked not closable are refused before any process is touched. The refusal
        // carries the settings route instead.
        if (!known.CanClose)
            return (false,
                $"{known.Name} is better turned off in its own settings than killed — {known.HowToTurnOff}");

        int closed = 0;

        foreach (var name in known.Processes)
        {
            // Unlike Scan, this closes every instance of every listed name.
            foreach (var process in ProcessHelper.ByName(name))
            {
                // Politely first — an overlay saves its own state on the way out,
                // and killing it can lose it. Only what refuses gets killed.
                try
                {
                    process.CloseMainWindow();
                    // Processes with no main window ignore CloseMainWindow and are killed after
                    // the wait. Each one waits in turn, so three windowless helpers can block this
                    // call for up to 4.5 seconds.
                    if (!process.WaitForExit(1500))
                        process.Kill();

                    // Kill does not wait for the exit to finish. A process counted here may still
                    // be shutting down when the message is returned.
                    closed++;
                }
                catch
                {
                    // Protected or already gone — the next scan will say.
                }
            }
        }

        // One success is enough to report success, even if other instances of the same overlay
        // threw and are still running.
        return closed > 0
            ? (true, $"Closed {known.Name}. It will come back the next time it is launched — " +
                     $"turn it off properly with: {known.HowToTurnOff}")
            : (false, $"Could not close {known.Name}. It may need Administrator, or it may already be gone.");
    }

    /// <summary>
    /// A single sentence for the result card.
    /// </summary>
    public static string Verdict(IReadOnlyList<OverlayFinding> found) => found.Count switch
    {
        0 => "No overlays running — nothing is drawing on top of your games.",
        1 => $"1 overlay running ({found[0].Name}). Usually fine on its own.",
        _ => $"{found.Count} overlays running at once. Each one hooks every frame; together they are worth measuring.",
    };
}

/// <summary>
/// One overlay, where it is running, and what it costs.
/// </summary>
public sealed record OverlayFinding(
    string Id,
    string Name,
    string Process,
    int Pid,
    Impact Cost,
    string What,
    string HowToTurnOff,
    bool CanClose);
