using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarinix.Core;
using Quarinix.Core.Bench;
using Quarinix.Core.Games;
using Quarinix.Core.Hardware;
using Quarinix.Core.Tweaks;
using Win = Quarinix.Core.Win;
using Licensing = Quarinix.Core.Licensing;

namespace Quarinix.Cli;

/// <summary>
/// A small hand-rolled parser for a deliberately small surface. Short flags are
/// accepted because typing long switches on a command line is awkward.
/// </summary>
internal sealed class Args
{
    readonly Dictionary<string, string?> _flags = new(StringComparer.OrdinalIgnoreCase);

    // Flags that take a value. Anything else is treated as a switch, so in a command
    // like `quarinix boost --yes core` the word after `--yes` is not taken as its value.
    static readonly HashSet<string> ValueFlags = new(StringComparer.OrdinalIgnoreCase)
    { "profile", "game", "seconds", "label", "key", "url" };

    public List<string> Positional { get; } = new();

    public Args(string[] argv)
    {
        for (var i = 0; i < argv.Length; i++)
        {
            var a = argv[i];
            // Any argument starting with '-' is read as a flag, including negative numbers;
            // everything else is positional, in order.
            if (!a.StartsWith("-"))
            {
                Positional.Add(a);
                continue;
            }
            // All leading dashes are stripped, so -game, --game and ---game land on the same key.
            var name = a.TrimStart('-');
            string? value = null;
            var eq = name.IndexOf('=');
            // Requiring eq > 0 means an argument like `--=x` keeps "=x" as the flag name instead
            // of producing an empty name. `--game=` gives an empty string value, not null.
            if (eq > 0)
            {
                value = name[(eq + 1)..];
                name = name[..eq];
            }
            else if (i + 1 < argv.Length && !argv[i + 1].StartsWith("-") && ValueFlags.Contains(name))
            {
                value = argv[++i];
            }
            // A repeated flag overwrites the earlier one, so the last occurrence wins. Switches
            // are stored with a null value.
            _flags[name] = value;
        }
    }

    /// <summary>
    /// Only the verb is lower-cased. Later positionals keep their case, since they may be paths,
    /// usernames or keys.
    /// </summary>
    public string Verb => Positional.Count > 0 ? Positional[0].ToLowerInvariant() : "";
    public string Sub => Positional.Count > 1 ? Positional[1] : "";
    public string Third => Positional.Count > 2 ? Positional[2] : "";
    public string Fourth => Positional.Count > 3 ? Positional[3] : "";

    /// <summary>
    /// Presence is what counts here, so a value flag given without a value still reports true.
    /// </summary>
    public bool Flag(string name) => _flags.ContainsKey(name);
    public string? Value(string name) => _flags.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// Falls back when the flag is absent, has no value, or the value is not an integer.
    /// </summary>
    public int Int(string name, int fallback) => int.TryParse(Value(name), out var v) ? v : fallback;
}

/// <summary>
/// Every command the CLI can run. Kept apart from <c>Program</c> so the interactive
/// menu and the one-shot command line go through exactly the same code path.
/// </summary>
internal sealed class Commands
{
    readonly BoostEngine _engine;
    /// <summary>
    /// Field initialisers run before the constructor body, so the engine receives this already
    /// loaded config. The config object is shared with SetGame, which saves to it.
    /// </summary>
    readonly QuarinixConfig _config = QuarinixConfig.Load();

    public Commands() => _engine = new BoostEngine(config: _config);

    public QuarinixConfig Config => _config;

    // ----- read-only -----

    public void ShowSystem()
    {
        var s = SystemInfo.Get();
        Ui.Head("This machine");
        Ui.KeyVal("Windows", s.Windows, 18);
        Ui.KeyVal("CPU", $"{s.Cpu} ({s.Cores} threads)", 18);
        Ui.KeyVal("GPU", s.Gpu + (s.GpuDriver.Length > 0 ? "  driver " + s.GpuDriver : ""), 18);
        // Sizes arrive in MB. For example, 16384 MB shows as "16.0 GB".
        Ui.KeyVal("Memory", $"{s.RamTotalMb / 1024.0:0.0} GB ({s.RamAvailableMb / 1024.0:0.0} GB free)", 18);
        Ui.KeyVal("Display", s.Display ?? "unknown", 18);
        Ui.KeyVal("Privileges", Win.Elevation.IsAdmin ? "Administrator ✔" : "Standard (some tweaks will be blocked)", 18);
        Ui.KeyVal("Machine ID", Licensing.Hwid.Pretty(), 18);
    }

    public void ShowLicense()
    {
        var lic = Licensing.LicenseClient.LoadStored();
        Ui.Head("Licence");
        if (lic is null)
        {
            Ui.Warn("No licence on this machine — run: quarinix license signin <user> <password>");
            return;
        }
        var info = lic.Info;
        Ui.KeyVal("Account", info.Username ?? "-", 18);
        Ui.KeyVal("Plan", info.PlanLabel, 18);
        // Lifetime is tested before Expired, so a lifetime licence never shows as expired or as a
        // day count.
        Ui.KeyVal("Status", info.Lifetime ? "Lifetime ✔" : info.Expired ? "Expired" : $"{info.DaysLeft} day(s) left", 18);
        if (!info.Lifetime) Ui.KeyVal("Expires", info.ExpiresAt?.ToString("d MMM yyyy HH:mm") ?? "-", 18);
        Ui.KeyVal("Last checked", lic.LastServerCheckUtc.ToLocalTime().ToString("d MMM yyyy HH:mm"), 18);
    }

    // ----- games -----

    public List<GameInfo> Games(bool rescan = false)
    {
        return GameCache.Get(rescan);
    }

    public GameInfo? SelectedGame(string? needle = null, bool rescan = false)
    {
        var games = Games(rescan);
        if (!string.IsNullOrWhiteSpace(needle))
        {
            // A known game name or id wins over a file path. The path check is only reached when
            // Find returns nothing.
            var found = GameCache.Find(needle!, games);
            if (found is not null) return found;
            // Not a known game — allow a raw path so a game the scanner missed still works.
            if (System.IO.File.Exists(needle)) return GameCache.AddManual(needle);
            return null;
        }
        // A saved id that no longer matches any scanned game falls through to the first game. The
        // result is null when the scan found nothing.
        if (!string.IsNullOrEmpty(_config.SelectedGameId))
        {
            var saved = games.FirstOrDefault(g => g.Id == _config.SelectedGameId);
            if (saved is not null) return saved;
        }
        return games.FirstOrDefault();
    }

    public void ListGames(bool rescan = false)
    {
        var games = Games(rescan);
        Ui.Head($"Games found ({games.Count})");
        if (games.Count == 0)
        {
            Ui.Warn("No games found — add one manually: quarinix games add \"D:\\path\\game.exe\"");
            return;
        }
        for (var i = 0; i < games.Count; i++)
        {
            var g = games[i];
            var mark = g.Id == _config.SelectedGameId ? "►" : " ";
            Ui.Line($"{mark} [{i + 1,2}] {g.Name}");
            Ui.Dim($"        {g.Store} · {g.ExePath}");
        }
    }

    public void SetGame(GameInfo g)
    {
        _config.SelectedGameId = g.Id;
        _config.Save();
        Ui.Ok("Selected: " + g.Name);
    }

    // ----- scan / status -----

    public async Task ScanAsync(GameInfo? game)
    {
        Ui.Head("System scan");
        if (game is not null) Ui.KeyVal("Game", game.Name, 18);
        else Ui.Warn("No game selected — per-game items will be skipped");
        Console.WriteLine();

        var detected = await _engine.DetectAsync(game);
        foreach (var (tweak, state) in detected)
        {
            var mark = state.Optimal ? "✔" : "•";
            var colour = state.Optimal ? ConsoleColor.Green : ConsoleColor.Yellow;

            // The colour is captured before any change and put back in finally, so a failed write
            // cannot leave the console in yellow or green.
            var prev = Console.ForegroundColor;
            try
            {
                Console.ForegroundColor = colour;
                Console.Write("  " + mark + " ");
                Console.ForegroundColor = prev;
                // Cutting the name to 44 and padding to 45 always leaves at least one space before
                // the stars column.
                Console.Write(Truncate(tweak.Name, 44).PadRight(45));
                Console.ForegroundColor = ConsoleColor.DarkGray;
                // The longest rating is five stars, so padding to 7 keeps the current-value column
                // aligned.
                Console.Write(Stars(tweak.Impact).PadRight(7));
                Console.ForegroundColor = state.Optimal ? ConsoleColor.DarkGreen : ConsoleColor.Yellow;
                Console.WriteLine(state.Current);
            }
            finally { Console.ForegroundColor = prev; }

            if (!string.IsNullOrEmpty(state.Detail))
                Ui.Dim("      " + state.Detail);
        }
    }

    public void ListTweaks()
    {
        Ui.Head("Every available tweak");
        foreach (var group in _engine.AllTweaks().GroupBy(t => t.Category))
        {
            Console.WriteLine();
            Ui.Head(group.Key.ToString().ToUpperInvariant());
            foreach (var t in group)
            {
                Console.WriteLine();
                Ui.Step($"{t.Name}  [{t.Id}]  {Stars(t.Impact)}");
                Ui.Dim("    " + Wrap(t.Explanation, 92, "    "));
                var notes = new List<string>();
                if (t.Risk == Risk.NeedsConfirm) notes.Add("needs confirmation");
                if (t.RequiresReboot) notes.Add("needs a reboot");
                if (t.RequiresAdmin) notes.Add("needs admin");
                if (t.RequiresGame) notes.Add("needs a selected game");
                if (t.SessionScoped) notes.Add("auto-reverts when the game exits");
                if (notes.Count > 0) Ui.Dim("    → " + string.Join(" · ", notes));
            }
        }
    }

    // ----- boost / restore -----

    public async Task<BoostReport> BoostAsync(BoostProfile profile, GameInfo? game, bool autoYes)
    {
        Ui.Head("Boost — " + ProfileName(profile) + " profile");
        if (game is not null) Ui.KeyVal("Game", game.Name + "  (" + game.ExeName + ")", 18);

        // With autoYes the prompt is skipped entirely. Otherwise the default answer is No, so
        // pressing Enter declines a Confirm-risk tweak.
        Func<ITweak, Task<bool>> confirm = t =>
        {
            if (autoYes) return Task.FromResult(true);
            Console.WriteLine();
            Ui.Warn("Needs your confirmation: " + t.Name);
            Ui.Dim("    " + Wrap(t.Explanation, 92, "    "));
            return Task.FromResult(Ui.Confirm("Apply this one?", defaultYes: false));
        };

        var report = await _engine.BoostAsync(profile, game, confirm, m => Ui.Step(m), true);

        if (report.RestorePointNote is not null) Ui.Warn(report.RestorePointNote);
        Console.WriteLine();
        PrintResults(report.Results);
        Console.WriteLine();
        Ui.Ok($"{report.Applied} applied · {report.Skipped} skipped · {report.Problems} problem(s)");
        if (report.RebootRequired) Ui.Warn("Some changes only take full effect after a reboot");
        if (!Win.Elevation.IsAdmin)
            Ui.Warn("Not running as Administrator — anything marked 'Blocked' was not applied");
        return report;
    }

    public async Task RestoreAsync()
    {
        Ui.Head("Restore everything");
        var results = await _engine.RestoreAllAsync(Games(), m => Ui.Step(m), false);
        Console.WriteLine();
        PrintResults(results);
        var restored = results.Count(r => r.Status == TweakStatus.Reverted);
        Console.WriteLine();
        if (restored > 0) Ui.Ok($"Restored {restored} item(s) to their original values");
        else Ui.Info("Nothing to restore");
        // The reboot warning needs both flags: a restore that changed nothing does not ask for a
        // reboot.
        if (results.Any(r => r.RebootRequired && r.Changed))
            Ui.Warn("Reboot required for some of the restores to take effect");
    }

    // ----- benchmark -----

    public async Task BenchAsync(GameInfo? game, int seconds, string label)
    {
        Ui.Head("Measure real FPS (" + label + ")");
        if (game is null) { Ui.Err("Select a game first"); return; }
        // This check comes before the prompt, so the user is not asked to play when no capture can
        // run.
        if (PresentMonBench.FindExe() is null)
        {
            Ui.Warn(PresentMonBench.MissingMessage);
            return;
        }

        Ui.Info($"Keep {game.Name} running and play normally for the next {seconds} seconds…");
        var (result, error) = await new PresentMonBench().CaptureAsync(game.ExeName, seconds, label);
        if (error is not null) { Ui.Err(error); return; }

        // A null error means a result was produced, hence the null-forgiving operator.
        Ui.Ok($"Captured {result!.Frames} frames");
        Ui.KeyVal("Average FPS", $"{result.AvgFps:0.0}", 18);
        Ui.KeyVal("1% low", $"{result.OnePercentLowFps:0.0}", 18);
        Ui.KeyVal("0.1% low", $"{result.PointOnePercentLowFps:0.0}", 18);
        Ui.KeyVal("Worst frame", $"{result.MaxFrameTimeMs:0.0} ms", 18);
        Ui.Dim("      raw capture: " + result.CsvPath);

        if (label.Equals("after", StringComparison.OrdinalIgnoreCase))
        {
            var history = await PresentMonBench.LoadHistoryAsync();
            // The first "before" entry for the same game, in the order the history returns, is the
            // baseline.
            var before = history.FirstOrDefault(h => h.Game == result.Game &&
                                                     h.Label.Equals("before", StringComparison.OrdinalIgnoreCase));
            if (before is null)
            {
                Ui.Info("No 'before' capture to compare against yet");
                return;
            }
            var cmp = new BenchComparison(before, result);
            Ui.Head("Before vs after");
            Ui.KeyVal("Before", before.Summary, 18);
            Ui.KeyVal("After", result.Summary, 18);
            // Only non-negative gains get a sign added, because negative numbers already format
            // with '-'. For example, 12.34 shows as "+12.3%" and -3.2 shows as "-3.2%".
            var sign = cmp.AvgGainPercent >= 0 ? "+" : "";
            Ui.Ok($"Average {sign}{cmp.AvgGainPercent:0.0}% · 1% low {(cmp.LowGainPercent >= 0 ? "+" : "")}{cmp.LowGainPercent:0.0}%");
        }
    }

    // ----- watch mode -----

    public async Task WatchAsync(BoostProfile profile, CancellationToken ct)
    {
        Ui.Head("Watch mode — boost on game start, restore on exit");
        Ui.Dim("  Press Ctrl+C to stop");

        using var dog = new GameWatchdog(_engine, Games(), profile);
        dog.Log += m => Ui.Dim($"  {DateTime.Now:HH:mm:ss}  {m}");
        dog.GameStarted += g => Ui.Ok("Playing: " + g.Name);
        dog.GameStopped += g => Ui.Info("Closed: " + g.Name);

        dog.Start();
        // This waits until Ctrl+C cancels the token. The cancellation is swallowed so that Stop
        // and the closing message still run before the watchdog is disposed.
        try { await Task.Delay(Timeout.Infinite, ct); }
        catch (OperationCanceledException) { }
        dog.Stop();
        Ui.Info("Watch mode stopped");
    }

    // ----- licence -----

    public async Task LicenseAsync(string sub, string? key, string? password = null)
    {
        var client = new Licensing.LicenseClient(_config.ServerUrl);
        switch (sub.ToLowerInvariant())
        {
            case "login":
                // For login and signin, the `key` parameter carries the username positional.
                var username = key; // `license login <user> <password>`
                if (string.IsNullOrWhiteSpace(username)) username = Ui.Ask("Username");
                if (string.IsNullOrWhiteSpace(password)) password = Ui.Ask("Password");
                Ui.Step("Signing in…");
                var signed = await client.LoginAsync(username!, password);
                if (signed.Valid) Ui.Ok(signed.Message); else Ui.Err(signed.Message);
                break;

            case "signin":
                // `license signin <user> <pass>` — signs in to the account and activates this
                // machine with the key already held on that account.
                var name = key;
                if (string.IsNullOrWhiteSpace(name)) name = Ui.Ask("Username");
                if (string.IsNullOrWhiteSpace(password)) password = Ui.Ask("Password");
                Ui.Step("Signing in…");
                var account = await client.SignInAsync(name!, password);
                if (!account.Ok) { Ui.Err(account.Message); break; }
                Ui.Ok(account.Message);
                if (!account.HasKey)
                {
                    Ui.Warn("This account has no key yet — buy one, then: quarinix license key COZ-XXXXX-…");
                    break;
                }
                // Keys may be null even when HasKey is true, so an empty array is used instead.
                foreach (var k in account.Keys ?? Array.Empty<Licensing.AccountKey>())
                    Ui.KeyVal(k.PlanLabel, $"{k.Key} · {k.Status} · {k.Devices}/{k.MaxDevices} PC(s)", 18);
                Ui.Step("Activating this machine…");
                var took = await client.UseAccountKeyAsync();
                if (took.Valid) Ui.Ok(took.Message); else Ui.Err(took.Message);
                break;

            case "key":
                // Returning here skips activation, and nothing runs after the switch, so it
                // behaves the same as break.
                if (string.IsNullOrWhiteSpace(key))
                {
                    Ui.Err("Pass a key: quarinix license key COZ-XXXXX-...");
                    return;
                }
                Ui.Step("Activating…");
                var redeemed = await client.RedeemKeyAsync(key);
                if (redeemed.Valid) Ui.Ok(redeemed.Message); else Ui.Err(redeemed.Message);
                break;

            case "signout":
                await client.SignOutAsync();
                Ui.Ok("Signed out — the licence was removed from this machine too");
                break;

            case "activate":
                if (string.IsNullOrWhiteSpace(key))
                {
                    Ui.Err("Pass a key: quarinix license activate COZ-XXXXX-...");
                    return;
                }
                Ui.Step("Activating…");
                var act = await client.ActivateAsync(key);
                if (act.Valid) Ui.Ok(act.Message);
                else Ui.Err(act.Message);
                break;

            case "status":
                Ui.Step("Checking…");
                var status = await client.StatusAsync();
                if (status.Valid) Ui.Ok(status.Message);
                else Ui.Err(status.Message);
                ShowLicense();
                break;

            case "remove":
                Licensing.LicenseClient.Clear();
                Ui.Ok("Licence removed from this machine");
                break;

            case "hwid":
                Ui.KeyVal("Machine ID", Licensing.Hwid.Pretty(), 18);
                break;

            default:
                Ui.Err("Sub-commands: signin / key / signout / login / activate / status / remove / hwid");
                break;
        }
    }

    // ----- formatting -----

    public static void PrintResults(IEnumerable<TweakResult> results)
    {
        foreach (var r in results)
        {
            // Any status not listed, including ones added later, shows as a red failure cross.
            var (mark, colour) = r.Status switch
            {
                TweakStatus.Applied => ("✔", ConsoleColor.Green),
                TweakStatus.Reverted => ("↺", ConsoleColor.Green),
                TweakStatus.AlreadyOptimal => ("=", ConsoleColor.DarkGreen),
                TweakStatus.NothingToRevert => ("–", ConsoleColor.DarkGray),
                TweakStatus.Skipped => ("–", ConsoleColor.DarkGray),
                TweakStatus.Blocked => ("!", ConsoleColor.Yellow),
                _ => ("✘", ConsoleColor.Red),
            };
            var prev = Console.ForegroundColor;
            try
            {
                Console.ForegroundColor = colour;
                Console.Write("  " + mark + " " + r.TweakId.PadRight(24));
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine(r.Message);
            }
            finally { Console.ForegroundColor = prev; }
        }
    }

    public static string Stars(Impact i) => i switch
    {
        Impact.VeryHigh => "★★★★★",
        Impact.High => "★★★★",
        Impact.Medium => "★★★",
        Impact.Low => "★★",
        _ => "-",
    };

    /// <summary>
    /// Every profile other than Safe and Competitive is labelled Balanced.
    /// </summary>
    public static string ProfileName(BoostProfile p) => p switch
    {
        BoostProfile.Safe => "Safe",
        BoostProfile.Competitive => "Competitive",
        _ => "Balanced",
    };

    /// <summary>
    /// The result is exactly max characters including the ellipsis, so max must be at least 1. For
    /// example, a 50-character name with max 44 becomes 43 characters plus "…".
    /// </summary>
    static string Truncate(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    public static string Wrap(string text, int width, string indent)
    {
        var words = text.Split(' ');
        var lines = new List<string>();
        var current = "";
        foreach (var w in words)
        {
            // The +1 counts the joining space even on an empty line. With width 10, "aaaa bbbb" (9
            // characters) cannot take " cc" because 9 + 2 + 1 = 12, which is more than 10. A
            // single word longer than the width is never split.
            if (current.Length + w.Length + 1 > width)
            {
                lines.Add(current);
                current = w;
            }
            else current = current.Length == 0 ? w : current + " " + w;
        }
        // The last partial line is added here, since the loop only emits a line when the next word
        // overflows.
        if (current.Length > 0) lines.Add(current);
        // Only the lines after the first get the indent. Callers prefix the first line themselves.
        return string.Join("\n" + indent, lines);
    }
}
