/*
 * Runs an interactive console loop that redraws a header and numbered menu, reads one choice, and
 * dispatches it to the Commands object, which holds the selected game and saved configuration that
 * the branches read or change. Actions that change the machine first pass through Admin, which can
 * restart the process elevated and exit this one. Boost stores the chosen profile in the config,
 * and watch mode later reads that same stored profile, so the order in which options are used
 * matters. Most branches end in Ui.Pause so their output stays visible before the loop clears the
 * screen again.
 */
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;

namespace Quarinix.Cli;

/// <summary>A guided menu for people who would rather not type commands.</summary>
internal static class Menu
{
    public static async Task RunAsync(Commands cmd)
    {
        // Only the exit choices leave this loop; every other branch, including a failed admin
        // check, falls through to a fresh redraw.
        while (true)
        {
            Console.Clear();
            Header(cmd);

            Ui.Line("[1]  Scan this PC        see where you are losing frames");
            Ui.Line("[2]  Boost — Balanced    the sensible default");
            Ui.Line("[3]  Boost — Competitive ★ everything, including VBS");
            Ui.Line("[4]  Boost — Safe        nothing risky, no reboot");
            Ui.Line("[5]  Restore everything");
            Console.WriteLine();
            Ui.Line("[6]  Choose a game / rescan");
            Ui.Line("[7]  Measure real FPS (before / after)");
            Ui.Line("[8]  Watch mode — boost automatically when a game starts");
            Ui.Line("[9]  Explain every tweak");
            Console.WriteLine();
            Ui.Line("[L]  Licence / sign in");
            Ui.Line("[I]  System information");
            Ui.Line("[0]  Exit");
            Console.WriteLine();

            // Lowercasing lets "L", "I" and "Q" match the lowercase cases below; an empty answer
            // matches no case and lands in default.
            var choice = Ui.Ask("Choose").ToLowerInvariant();
            Console.WriteLine();

            switch (choice)
            {
                case "1":
                    await cmd.ScanAsync(cmd.SelectedGame());
                    Ui.Pause();
                    break;
                case "2":
                    await Boost(cmd, BoostProfile.Balanced);
                    break;
                case "3":
                    await Boost(cmd, BoostProfile.Competitive);
                    break;
                case "4":
                    await Boost(cmd, BoostProfile.Safe);
                    break;
                case "5":
                    // Admin already pauses before returning false, so breaking here avoids a
                    // second pause.
                    if (!Admin()) break;
                    if (Ui.Confirm("Restore everything Quarinix has changed?", true))
                        await cmd.RestoreAsync();
                    Ui.Pause();
                    break;
                case "6":
                    PickGame(cmd);
                    break;
                case "7":
                    await Bench(cmd);
                    break;
                case "8":
                    if (!Admin()) break;
                    // Ctrl+C is intercepted only for the duration of the watch: setting e.Cancel
                    // keeps the process alive while the token stops WatchAsync, and the handler is
                    // detached afterwards so a later Ctrl+C ends the program as usual.
                    using (var cts = new CancellationTokenSource())
                    {
                        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cts.Cancel(); };
                        Console.CancelKeyPress += onCancel;
                        try
                        {
                            // Uses the profile last stored in the config rather than asking,
                            // parsed back from the lowercase name that Boost saves.
                            await cmd.WatchAsync(TweakRegistry.ParseProfile(cmd.Config.Profile), cts.Token);
                        }
                        finally
                        {
                            Console.CancelKeyPress -= onCancel;
                        }
                    }
                    Ui.Pause();
                    break;
                case "9":
                    cmd.ListTweaks();
                    Ui.Pause();
                    break;
                case "l":
                    await License(cmd);
                    break;
                case "i":
                    cmd.ShowSystem();
                    Ui.Pause();
                    break;
                case "0" or "q" or "exit":
                    return;
                default:
                    Ui.Err("No such option");
                    // Brief delay so the error can be read before the next Console.Clear wipes it.
                    Thread.Sleep(700);
                    break;
            }
        }
    }

    private static void Header(Commands cmd)
    {
        // Read from storage on every redraw, so a sign-in or removal done through option L shows
        // up on the next pass of the loop.
        var stored = Quarinix.Core.Licensing.LicenseClient.LoadStored();
        // Lifetime licences hide the plan and day count; otherwise a plan label of "Monthly" with
        // 12 days gives "Monthly · 12 day(s) left".
        var lic = stored == null ? "no licence"
                  : stored.Info.Lifetime ? "Lifetime" : $"{stored.Info.PlanLabel} · {stored.Info.DaysLeft} day(s) left";

        var g = cmd.SelectedGame();
        Ui.Banner("v1.0 · " + lic);
        Ui.KeyVal("Game", g?.Name ?? "— none selected —", 14);
        Ui.KeyVal("Privileges", Elevation.IsAdmin ? "Administrator" : "Standard (options 2-5 will ask)", 14);
        Console.WriteLine();
    }

    /// <summary>
    /// Returns true at once when already elevated. Otherwise it offers a relaunch with the
    /// --elevated argument and exits this process if RelaunchAsAdmin reports success; a refusal or
    /// failure pauses and returns false, so callers simply return.
    /// </summary>
    private static bool Admin()
    {
        if (Elevation.IsAdmin) return true;
        Ui.Warn("This needs Quarinix to be running as Administrator");
        if (Ui.Confirm("Reopen as Administrator now?", defaultYes: true))
        {
            if (Elevation.RelaunchAsAdmin("--elevated")) Environment.Exit(0);
            Ui.Err("UAC cancelled");
        }
        Ui.Pause();
        return false;
    }

    private static async Task Boost(Commands cmd, BoostProfile profile)
    {
        if (!Admin()) return;
        var g = cmd.SelectedGame();
        if (g is null)
        {
            // A missing game is only a warning: BoostAsync is still called, with null as the game.
            Ui.Warn("No game selected — only machine-wide tweaks will run (press 6 to pick one)");
        }
        // The profile is saved only after BoostAsync completes, so an exception there leaves the
        // stored profile unchanged.
        await cmd.BoostAsync(profile, g, false);
        // Stored in lowercase, so Competitive becomes "competitive", the form ParseProfile reads
        // back in watch mode.
        cmd.Config.Profile = profile.ToString().ToLowerInvariant();
        cmd.Config.Save();
        Ui.Pause();
    }

    private static void PickGame(Commands cmd)
    {
        Ui.Info("Scanning for games…");
        // Prints the numbered list after a rescan; the number typed below is mapped one-based onto
        // cmd.Games().
        cmd.ListGames(rescan: true);

        Console.WriteLine();
        Ui.Dim("  Type a number to select · paste a path to an .exe to add one · Enter to go back");
        var input = Ui.Ask("Choose");
        if (input.Length == 0) return;

        var list = cmd.Games();
        // A number in range picks list[n - 1], so 3 with five games selects the third. Any other
        // input, including out-of-range numbers such as 0 or 9, is treated as a path for
        // AddManual, which returns null when nothing can be added.
        if (int.TryParse(input, out var n) && n >= 1 && n <= list.Count)
            cmd.SetGame(list[n - 1]);
        else
        {
            var manual = Quarinix.Core.Games.GameCache.AddManual(input);
            if (manual is null) Ui.Err("No .exe found at that path");
            else cmd.SetGame(manual);
        }
        Ui.Pause();
    }

    private static async Task Bench(Commands cmd)
    {
        var g = cmd.SelectedGame();
        if (g is null) { Ui.Err("Select a game first (press 6)"); Ui.Pause(); return; }

        Ui.Head("Measure real FPS with PresentMon");
        Ui.Line("[1] Capture before boosting");
        Ui.Line("[2] Capture after boosting, and compare");
        // Anything other than "2", including Enter, which yields the default "1", records a before
        // capture.
        var which = Ui.Ask("Choose", "1") == "2" ? "after" : "before";
        // Non-numeric input falls back to 30 seconds; any parsed integer is passed on as typed.
        var seconds = int.TryParse(Ui.Ask("Capture for how many seconds", "30"), out var s) ? s : 30;
        Ui.Warn("Have the game open and actually play during the capture, or the numbers mean nothing");
        // Declining skips the usual pause and goes straight back to the menu.
        if (!Ui.Confirm("Ready to start?", true)) return;
        await cmd.BenchAsync(g, seconds, which);
        Ui.Pause();
    }

    private static async Task License(Commands cmd)
    {
        cmd.ShowLicense();
        Console.WriteLine();
        Ui.Line("[1] Sign in with an account   [2] Enter a key   [3] Re-check with the server");
        Ui.Line("[4] Remove the licence        [5] Show machine ID");
        // Unlike the main menu, this answer is not lowercased; an unmatched choice does nothing
        // except pause.
        switch (Ui.Ask("Choose"))
        {
            case "1":
                // Arguments are evaluated left to right, so the username prompt appears before the
                // password prompt.
                await cmd.LicenseAsync("login", Ui.Ask("Username"), Ui.Ask("Password"));
                break;
            case "2":
                await cmd.LicenseAsync("activate", Ui.Ask("Key (COZ-XXXXX-XXXXX-XXXXX-XXXXX)"), null);
                break;
            case "3":
                await cmd.LicenseAsync("status", null, null);
                break;
            case "4":
                await cmd.LicenseAsync("remove", null, null);
                break;
            case "5":
                await cmd.LicenseAsync("hwid", null, null);
                break;
        }
        Ui.Pause();
    }
}
