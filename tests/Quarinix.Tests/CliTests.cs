using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using Quarinix.Cli;
using Quarinix.Core;
using Quarinix.Core.Games;
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;
using Xunit;

namespace Quarinix.Tests;

/// <summary>The CLI's jobs, through Program.Main where the licence lets them run, and through
/// Commands (what the gated verbs run behind the check) otherwise.</summary>
public class CliTests
{
    /// <summary>Runs with the console redirected; answers the prompts from <paramref name="input"/>.</summary>
    static async Task<string> Capture(Func<Task> run, string input = "")
    {
        var output = new StringWriter();
        var (oldOut, oldIn) = (Console.Out, Console.In);
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        try { await run(); }
        finally { Console.SetOut(oldOut); Console.SetIn(oldIn); }
        return output.ToString();
    }

    /// <summary>Program.Run, what Main runs once the console is set up (which would replace the capture).</summary>
    static async Task<(int Code, string Output)> Main(params string[] argv)
    {
        var run = typeof(Commands).Assembly.GetType("Quarinix.Cli.Program")!
            .GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)!;
        var code = 0;
        var output = await Capture(async () => code = await (Task<int>)run.Invoke(null, new object[] { new Args(argv), new Commands() })!);
        return (code, output);
    }

    /// <summary>A game folder with "game.exe", and a copy of sleep named like the running game.</summary>
    static (string Exe, string Runner) GameFiles(string name)
    {
        var dir = TestEnv.NewDir(name);
        var exe = Path.Combine(dir, name + ".exe");
        File.Copy("/bin/sleep", exe);
        var runner = Path.Combine(TestEnv.NewDir("run"), name);
        File.Copy("/bin/sleep", runner);
        Process.Start("chmod", $"+x {runner}")!.WaitForExit();
        return (exe, runner);
    }

    [Fact]
    public async Task Help_and_unknown_commands_print_the_usage()
    {
        var help = await Main("help");
        Assert.Equal(0, help.Code);
        Assert.Contains("quarinix games add", help.Output);
        foreach (var flag in new[] { "--help", "-h" })
            Assert.Equal((0, help.Output), await Main(flag));

        var unknown = await Main("frobnicate");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Unknown command 'frobnicate'", unknown.Output);
        Assert.Contains("Usage", unknown.Output);
    }

    [Fact]
    public async Task The_gate_refuses_scan_without_a_licence_and_lets_the_free_verbs_run()
    {
        var scan = await Main("scan");
        Assert.Equal(2, scan.Code);
        Assert.Contains("not activated", scan.Output);
        Assert.DoesNotContain("System scan", scan.Output);

        foreach (var verb in new[] { "boost", "watch", "bench", "menu" })
            Assert.Equal(2, (await Main(verb)).Code);
        foreach (var argv in new[] { new[] { "license", "hwid" }, new[] { "info" }, new[] { "tweaks" }, new[] { "games" }, new[] { "restore" } })
            Assert.Equal(0, (await Main(argv)).Code);
    }

    [Fact]
    public async Task Info_and_tweaks_show_this_machine_and_every_tweak_by_category()
    {
        var info = (await Main("info")).Output;
        Assert.Contains($"({Environment.ProcessorCount} threads)", info);
        Assert.Contains("1920x1080 @ 60Hz (max 144Hz)", info);
        Assert.Contains("Administrator ✔", info);
        Assert.Contains(Quarinix.Core.Licensing.Hwid.Pretty(), info);

        var tweaks = (await Main("tweaks")).Output;
        foreach (var t in TweakRegistry.All(new QuarinixConfig()))
            Assert.Contains($"[{t.Id}]", tweaks);
        Assert.Contains("SYSTEM", tweaks);
        Assert.Contains("needs confirmation · needs a reboot", tweaks);
    }

    /// <summary>A Steam install whose libraryfolders.vdf names a second library holding one game.</summary>
    static void SteamLibrary()
    {
        var steam = TestEnv.NewDir("steam");
        var library = TestEnv.NewDir("library");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\" {{ \"1\" {{ \"path\" \"{library}\" }} }}");
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Space Golf"));
        File.WriteAllText(Path.Combine(library, "steamapps", "common", "Space Golf", "SpaceGolf.exe"), "");
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_4242.acf"),
            "\"AppState\" { \"appid\" \"4242\" \"name\" \"Space Golf\" \"installdir\" \"Space Golf\" }");
        RegistryHelper.Write(RegRoot.HKCU, @"Software\Valve\Steam", "SteamPath", RegistryValueKind.String, steam);
    }

    static void ForgetSteam()
    {
        RegistryHelper.Restore(new RegSnapshot(RegRoot.HKCU, @"Software\Valve\Steam", "SteamPath", false, RegistryValueKind.Unknown, null));
        GameCache.Get(forceRescan: true);
    }

    [Fact]
    public async Task Games_finds_steam_and_epic_installs_and_selects_by_name_or_path()
    {
        SteamLibrary();
        var epicGame = TestEnv.NewDir("epic");
        File.WriteAllText(Path.Combine(epicGame, "Racer.exe"), "");
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        Directory.CreateDirectory(manifests);
        var item = Path.Combine(manifests, "quarinix-test.item");
        File.WriteAllText(item, $"{{ \"DisplayName\": \"Turbo Racer\", \"InstallLocation\": \"{epicGame}\", \"LaunchExecutable\": \"Racer.exe\", \"AppName\": \"Racer\" }}");
        try
        {
            var list = (await Main("games", "rescan")).Output;
            Assert.Contains("Space Golf", list);
            Assert.Contains("Steam · ", list);
            Assert.Contains("Turbo Racer", list);

            Assert.Equal(0, (await Main("games", "use", "turbo")).Code);
            Assert.Equal("epic-Racer", QuarinixConfig.Load().SelectedGameId);
            Assert.Contains("► [", (await Main("games")).Output.Split('\n').First(l => l.Contains("Turbo Racer")));

            var (exe, _) = GameFiles("mygame");
            var added = await Main("games", "add", exe);
            Assert.Contains("Selected: mygame", added.Output);
            Assert.Contains("► [", (await Main("games")).Output.Split('\n').First(l => l.Contains("mygame")));
            Assert.Contains("mygame", (await Main("games", "rescan")).Output);
            Assert.Equal(0, (await Main("games", "use", "mygame")).Code);

            var noPath = await Main("games", "add");
            Assert.Equal(1, noPath.Code);
            Assert.Contains("Pass the path", noPath.Output);
            var noMatch = await Main("games", "use", "no-such-game");
            Assert.Equal(1, noMatch.Code);
            Assert.Contains("No game matched", noMatch.Output);
        }
        finally
        {
            File.Delete(item);
            ForgetSteam();
        }
    }

    [Fact]
    public async Task Scan_boost_and_restore_run_behind_the_check()
    {
        var (exe, _) = GameFiles("shooter");
        var game = GameCache.AddManual(exe)!;
        var cmd = new Commands();
        try
        {
            var scan = await Capture(() => cmd.ScanAsync(game));
            Assert.Contains("Game              shooter", scan);
            foreach (var t in TweakRegistry.All(cmd.Config))
                Assert.Contains(t.Name.Length > 40 ? t.Name[..40] : t.Name, scan);

            // Without --yes the VBS question comes up and Enter declines it.
            BoostReport? report = null;
            var declined = await Capture(async () => report = await cmd.BoostAsync(BoostProfile.Competitive, game, false), "\n");
            Assert.Contains("Needs your confirmation: Disable VBS", declined);
            Assert.Equal(TweakStatus.Skipped, report!.Results.Single(r => r.TweakId == "vbs-off").Status);
            Assert.Contains($"{report.Applied} applied · {report.Skipped} skipped · {report.Problems} problem(s)", declined);

            var yes = await Capture(async () => report = await cmd.BoostAsync(BoostProfile.Competitive, game, true));
            Assert.DoesNotContain("Needs your confirmation", yes);
            Assert.Equal(TweakStatus.Applied, report!.Results.Single(r => r.TweakId == "vbs-off").Status);
            Assert.Equal(3u, RegistryHelper.ReadDword(RegRoot.HKLM,
                $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\shooter.exe\PerfOptions", "CpuPriorityClass"));

            var restore = await Capture(() => cmd.RestoreAsync());
            Assert.Contains("↺ vbs-off", restore);
            Assert.Contains("Reboot required", restore);
            Assert.Null(RegistryHelper.Read(RegRoot.HKLM,
                $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\shooter.exe\PerfOptions", "CpuPriorityClass"));
            Assert.Equal(60, DisplayHelper.GetPrimary()!.Current.Hz);

            await cmd.BoostAsync(BoostProfile.Safe, game, true);
            var safeRestore = await Capture(() => cmd.RestoreAsync());
            Assert.DoesNotContain("Reboot required", safeRestore);
        }
        finally { await new Commands().RestoreAsync(); }
    }

    [Fact]
    public async Task Watch_boosts_when_the_game_starts_and_hands_back_the_session_tweaks_when_it_exits()
    {
        var (exe, runner) = GameFiles("arena");
        GameCache.AddManual(exe);
        var chrome = Path.Combine(Path.GetDirectoryName(runner)!, "chrome");
        File.Copy("/bin/sleep", chrome);
        Process.Start("chmod", $"+x {chrome}")!.WaitForExit();
        using var browser = Process.Start(chrome, "120")!;
        var cmd = new Commands();
        using var cts = new CancellationTokenSource();
        var output = new StringWriter();
        var oldOut = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var watching = cmd.WatchAsync(BoostProfile.Balanced, cts.Token);
            using (var game = Process.Start(runner, "6")!)
            {
                await WaitFor(() => output.ToString().Contains("Boost complete"), 20);
                Assert.Contains("Playing: arena", output.ToString());
                Assert.Equal('T', Stat(browser.Id));
                game.WaitForExit();
            }
            await WaitFor(() => output.ToString().Contains("Restored "), 20);
            Assert.Contains("Closed: arena", output.ToString());
            Assert.NotEqual('T', Stat(browser.Id));

            cts.Cancel();
            await watching;
            Assert.Contains("Watch mode stopped", output.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            ProcessHelper.Resume(browser.Id);
            browser.Kill();
            await Capture(() => new Commands().RestoreAsync());
        }
    }

    [Fact]
    public async Task The_menu_lists_tweaks_picks_a_game_by_number_and_exits()
    {
        SteamLibrary();
        try
        {
            // 9 and Enter, then 6 (rescan and list; games added by hand stay ahead), its number and Enter, then 0.
            var number = GameCache.Get(forceRescan: true).FindIndex(g => g.Id == "steam-4242") + 1;
            var output = await Capture(() => Menu.RunAsync(new Commands()), $"9\n\n6\n{number}\n\n0\n");

            Assert.Contains("[vbs-off]", output);
            Assert.Contains("Selected: Space Golf", output);
            Assert.Equal("steam-4242", QuarinixConfig.Load().SelectedGameId);
        }
        finally { ForgetSteam(); }
    }

    static async Task WaitFor(Func<bool> condition, int seconds)
    {
        for (var i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    static char Stat(int pid)
    {
        var stat = File.ReadAllText($"/proc/{pid}/stat");
        return stat[stat.LastIndexOf(')') + 2];
    }
}
