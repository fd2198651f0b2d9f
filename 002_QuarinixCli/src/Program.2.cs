using Quarinix.Core.Games;
using Quarinix.Core.Licensing;
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;

namespace Quarinix.Cli;

/// <summary>
/// Quarinix — a single self-contained tool.
///
/// With no arguments it opens a menu, which is the friendly way and the only thing most
/// people should ever need. Every menu choice is also available as a command, so it can
/// be scripted or shared.
/// </summary>
internal static class Program
{
    // Verbs a buyer can put on a command line. Everything else is free — help, info and
    // the licence subcommands must work BEFORE there is a licence to check, otherwise a
    // buyer who genuinely cannot get one could never find out why.
    private static readonly string[] Gated =
    {
        "", "menu", "scan", "boost", "watch", "bench",
    };

    /// <summary>
    /// Exit codes are 0 for done, 1 for an error or unknown command, and 2 for not licensed.
    /// </summary>
    private static async Task<int> Main(string[] argv)
    {
        Ui.Init();
        var args = new Args(argv);
        var cmd = new Commands();

        try
        {
            var code = await Run(args, cmd);
            // With --elevated, this process is the window opened by RelaunchAsAdmin, which closes
            // as soon as Main returns. The pause keeps its output on screen.
            if (args.Flag("elevated")) Ui.Pause("Done — press Enter to close this window");
            return code;
        }
        catch (Exception ex)
        {
            // Any unhandled exception becomes exit code 1, with only its message shown.
            Ui.Err("Something went wrong: " + ex.Message);
            if (args.Flag("elevated")) Ui.Pause();
            return 1;
        }
    }

    private static async Task<bool> LicensedAsync(string verb)
    {
        // Verbs outside Gated skip the licence check entirely, including unknown ones, which then
        // reach the default case in Run. "" is gated, so the bare command that opens the menu
        // needs a licence.
        if (!Gated.Contains(verb, StringComparer.OrdinalIgnoreCase)) return true;

        // Every gated run asks LicenseClient for the status before doing anything.
        var status = await new LicenseClient().StatusAsync();
        if (status.Valid) return true;

        Ui.Err("Quarinix is not activated on this machine — " + status.Message);
        Ui.Line("");
        Ui.Line("  quarinix license signin <username> <password>   (then, if it says so:)");
        Ui.Line("  quarinix license key COZ-XXXXX-XXXXX-XXXXX-XXXXX");
        Ui.Line("");
        Ui.Dim("  No key yet? Buy one at https://shop.example/checkout");
        return false;
    }

    private static async Task<int> Run(Args args, Commands cmd)
    {
        if (!await LicensedAsync(args.Verb)) return 2;

        switch (args.Verb)
        {
            case "menu":
            case "":
                await Menu.RunAsync(cmd);
                return 0;

            case "info":
                Ui.Banner("v1.0 · real FPS optimiser for Windows");
                cmd.ShowSystem();
                cmd.ShowLicense();
                return 0;

            case "scan":
                Ui.Banner();
                cmd.ShowSystem();
                await cmd.ScanAsync(ResolveGame(cmd, args));
                return 0;

            case "tweaks":
                cmd.ListTweaks();
                return 0;

            case "games":
                return HandleGames(cmd, args);

            case "boost":
                // True means the work was handed to an elevated copy, or UAC was refused. This
                // process stops with 0 either way.
                if (NeedsElevation(args)) return 0;
                // --profile overrides the profile saved by the menu's boost options.
                var profile = TweakRegistry.ParseProfile(args.Value("profile") ?? cmd.Config.Profile);
                var game = ResolveGame(cmd, args);
                if (game is null) Ui.Warn("No game selected — only machine-wide tweaks will run");
                // Either --yes or -y sets the same flag.
                await cmd.BoostAsync(profile, game, args.Flag("yes") || args.Flag("y"));
                return 0;

            case "restore":
                if (NeedsElevation(args)) return 0;
                await cmd.RestoreAsync();
                return 0;

            case "bench":
                var bg = ResolveGame(cmd, args);
                // The label defaults to "before". The help text says an "after" run compares
                // automatically.
                await cmd.BenchAsync(bg, args.Int("seconds", 30), args.Value("label") ?? "before");
                return 0;

            case "watch":
                if (NeedsElevation(args)) return 0;
                var wp = TweakRegistry.ParseProfile(args.Value("profile") ?? cmd.Config.Profile);
                using (var cts = new CancellationTokenSource())
                {
                    // Ctrl+C cancels the token instead of ending the process, so WatchAsync can
                    // return normally. The handler is removed with the token, so a later Ctrl+C ends as usual.
                    ConsoleCancelEventHandler stop = (_, e) => { e.Cancel = true; cts.Cancel(); };
                    Console.CancelKeyPress += stop;
                    try { await cmd.WatchAsync(wp, cts.Token); }
                    finally { Console.CancelKeyPress -= stop; }
                }
                return 0;

            case "license":
                // Free on purpose: a buyer who cannot activate must be able to find out why.
                await cmd.LicenseAsync(args.Sub.Length > 0 ? args.Sub : "status", args.Third, args.Fourth);
                return 0;

            case "help" or "--help" or "-h":
                Help();
                return 0;

            default:
                Ui.Err($"Unknown command '{args.Verb}'");
                Help();
                return 1;
        }
    }

    private static int HandleGames(Commands cmd, Args args)
    {
        // "rescan" and any unrecognised subcommand fall through to listing. "rescan" also forces a
        // new scan.
        switch (args.Sub.ToLowerInvariant())
        {
            case "add":
                var path = args.Third;
                if (string.IsNullOrWhiteSpace(path)) { Ui.Err("Pass the path to the game's .exe"); return 1; }
                var manual = GameCache.AddManual(path);
                if (manual is null) { Ui.Err("No .exe found at that path"); return 1; }
                cmd.SetGame(manual);
                return 0;
            case "use":
                // Looks the game up by the given name and returns null when nothing matched.
                var sel = cmd.SelectedGame(args.Third);
                if (sel is null) { Ui.Err("No game matched that name"); return 1; }
                cmd.SetGame(sel);
                return 0;
            default:
                cmd.ListGames(rescan: args.Flag("rescan") || args.Sub.Equals("rescan", StringComparison.OrdinalIgnoreCase));
                return 0;
        }
    }

    private static GameInfo? ResolveGame(Commands cmd, Args args) =>
        cmd.SelectedGame(args.Value("game"), args.Flag("rescan"));

    /// <summary>
    /// Applying tweaks needs Administrator. Rather than make the user figure that out
    /// from an "Access is denied" error, elevate automatically and hand over the args.
    /// </summary>
    private static bool NeedsElevation(Args args)
    {
        // --no-elevate lets the command run without Administrator.
        if (Elevation.IsAdmin || args.Flag("no-elevate")) return false;

        Ui.Warn("This command needs Administrator — opening an elevated window…");
        // Skip(1) drops the executable path. Arguments containing a space are re-quoted, so D:\My
        // Games\x.exe arrives as one argument after the relaunch; trailing backslashes are doubled
        // so they do not escape the closing quote.
        var list = Environment.GetCommandLineArgs().Skip(1)
            .Select(a => a.Contains(' ') ? "\"" + a + new string('\\', a.Length - a.TrimEnd('\\').Length) + "\"" : a);
        // --elevated is appended so the new window pauses before closing.
        if (Elevation.RelaunchAsAdmin(string.Join(" ", list) + " --elevated")) return true;

        Ui.Err("UAC cancelled — pass --no-elevate to run anyway with reduced results");
        // Returns true even when UAC is refused, so the caller stops instead of running without
        // Administrator.
        return true;
    }

    private static void Help()
    {
        Ui.Banner("v1.0 · measurable FPS optimisation for Windows");

        Ui.Head("Usage");
        Ui.Line("quarinix                          open the menu");
        Ui.Line("quarinix info                     machine details + licence status");
        Ui.Line("quarinix scan                     show where this PC is losing frames");
        Ui.Line("quarinix tweaks                   explain every available tweak");
        Ui.Line("");
        Ui.Line("quarinix games                    list detected games");
        Ui.Line("quarinix games rescan             scan for games again");
        Ui.Line("quarinix games use <name>         choose the game to optimise");
        Ui.Line("quarinix games add \"D:\\game.exe\"   add one by hand");
        Ui.Line("");
        Ui.Line("quarinix boost                    boost with the saved profile");
        Ui.Line("quarinix boost --profile competitive --game valorant --yes");
        Ui.Line("quarinix restore                  undo everything Quarinix changed");
        Ui.Line("quarinix watch                    boost on game start, restore on exit");
        Ui.Line("");
        Ui.Line("quarinix bench --seconds 30 --label before");
        Ui.Line("quarinix bench --seconds 30 --label after      (compares automatically)");
        Ui.Line("");
        Ui.Line("quarinix license signin <user> <password>      step 1: sign in with a web account");
        Ui.Line("quarinix license key COZ-XXXXX-XXXXX-XXXXX-XXXXX   step 2: the key for this PC");
        Ui.Line("quarinix license status | signout | remove | hwid");
        Ui.Line("");

        Ui.Head("Profiles");
        Ui.Line("safe          only changes that are certainly safe, no reboot needed");
        Ui.Line("balanced      the default — strong results without touching Windows security");
        Ui.Line("competitive   everything, including disabling VBS (always asks first)");
        Ui.Line("advance       competitive plus the deeper set — several need a restart");
        Console.WriteLine();
        Ui.Dim("  Every change is reversible with: quarinix restore");
    }
}
