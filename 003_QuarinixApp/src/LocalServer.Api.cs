using System.Collections.Specialized;
using System.Text.Json;
using Quarinix.Core;
using Quarinix.Core.Bench;
using Quarinix.Core.Games;
using Quarinix.Core.Hardware;
using Quarinix.Core.I18n;
using Quarinix.Core.Licensing;
using Quarinix.Core.Tools;
using Quarinix.Core.Tweaks;
using Quarinix.Core.Win;

namespace Quarinix.App;

/// <summary>
/// One endpoint per job the page offers. GET reads, POST acts; arguments come as a JSON body.
/// The jobs the CLI keeps behind the licence (scan, boost, watch, bench), and the ones that apply
/// tweaks or capture frames for them, answer 403 until the licence is valid.
/// </summary>
sealed partial class LocalServer
{
    readonly BoostEngine _engine = new(config: QuarinixConfig.Load());
    readonly HardwareMonitor _monitor = new();
    readonly NetworkSessionMonitor _session = new();
    readonly Updater _updater = new();
    readonly AutoTune _autoTune;
    readonly AdvanceBoost _advance;
    GameWatchdog? _watchdog;
    BoostReport? _lastBoost;
    UpdateCheck? _lastCheck;

    QuarinixConfig Config => _engine.Config;

    /// <summary>The saved game, else the first one found, as the CLI picks it.</summary>
    GameInfo? Selected()
    {
        var games = GameCache.Get();
        return games.FirstOrDefault(g => g.Id == Config.SelectedGameId) ?? games.FirstOrDefault();
    }

    /// <summary>Null when the licence is valid, else the reason to show.</summary>
    static async Task<string?> RefusedAsync()
    {
        var status = await new LicenseClient().StatusAsync();
        return status.Valid ? null : status.Message;
    }

    /// <summary>The app's automatic mode: boost with the saved profile when a game starts.</summary>
    void StartAuto()
    {
        if (_watchdog?.IsRunning == true) return;
        _watchdog = new GameWatchdog(_engine, GameCache.Get(), TweakRegistry.ParseProfile(Config.Profile));
        _watchdog.GameStarted += g => PerformanceJournal.Record(JournalKind.GameDetected, g.Name + " started", "Automatic mode boosted it.", g.Name);
        _watchdog.GameStopped += g => PerformanceJournal.Record(JournalKind.SessionEnded, g.Name + " closed", "Session-only tweaks were put back.", g.Name);
        _watchdog.Start();
    }

    async Task StartAutoIfAskedAsync()
    {
        if (Config.AutoBoostOnGameStart && await RefusedAsync() is null) StartAuto();
    }

    static object Outcome((bool ok, string message) r) => new { ok = r.ok, message = r.message };

    async Task<(int Status, object? Payload)> ApiAsync(string method, string path, NameValueCollection query, JsonElement args)
    {
        var post = method == "POST";
        // The gated jobs: the licence is asked before anything else.
        if (path is "/api/scan" or "/api/boost" or "/api/tweaks/apply" or "/api/advance" or "/api/bench"
            || (post && path is "/api/auto" or "/api/autotune"))
        {
            if (await RefusedAsync() is { } why) return (403, new { error = why });
        }

        switch (path)
        {
            case "/api/show": _show(); return (200, new { ok = true });
            case "/api/quit" when post: _quit(); return (200, new { ok = true });
            case "/api/browse" when post: _browse(); return (200, new { ok = true });

            case "/api/system":
                return (200, new { system = SystemInfo.Get(), admin = Elevation.IsAdmin, hwid = Hwid.Pretty(), version = LicenseClient.AppVersion });
            case "/api/monitor":
                return (200, await _monitor.SampleAsync());
            case "/api/health":
                return (200, new { items = HealthCheck.Run(), readiness = Readiness.Measure() });

            case "/api/config":
                if (post)
                {
                    if (OptStr(args, "language") is { } lang) Config.Language = TweakText.Normalize(lang);
                    if (OptStr(args, "profile") is { } profile) Config.Profile = TweakRegistry.ParseProfile(profile).ToString().ToLowerInvariant();
                    if (Opt(args, "autoBoostOnGameStart") is not null) Config.AutoBoostOnGameStart = Bool(args, "autoBoostOnGameStart");
                    if (Opt(args, "reapChatApps") is not null) Config.ReapChatApps = Bool(args, "reapChatApps");
                    if (Opt(args, "extraReap") is not null) Config.ExtraReap = Strs(args, "extraReap");
                    if (Opt(args, "neverReap") is not null) Config.NeverReap = Strs(args, "neverReap");
                    Config.Save();
                }
                return (200, new { Config.Language, Config.Profile, Config.AutoBoostOnGameStart, Config.ReapChatApps, Config.ExtraReap, Config.NeverReap });

            case "/api/license":
                return (200, new { status = await new LicenseClient().StatusAsync(), license = LicenseClient.LoadStored()?.Info, account = LicenseClient.LoadAccount()?.Username });
            case "/api/license/signin" when post:
                return (200, await new LicenseClient().SignInAsync(Str(args, "username"), Str(args, "password")));
            case "/api/license/login" when post:
                return (200, await new LicenseClient().LoginAsync(Str(args, "username"), Str(args, "password")));
            case "/api/license/register" when post:
                return (200, await new LicenseClient().RegisterAsync(Str(args, "username"), Str(args, "password"), OptStr(args, "email") ?? ""));
            case "/api/license/key" when post:
                return (200, await new LicenseClient().RedeemKeyAsync(Str(args, "key")));
            case "/api/license/activate" when post:
                return (200, await new LicenseClient().ActivateAsync(Str(args, "key")));
            case "/api/license/use" when post:
                return (200, await new LicenseClient().UseAccountKeyAsync());
            case "/api/license/account" when post:
                return (200, await new LicenseClient().AccountAsync());
            case "/api/license/signout" when post:
                await new LicenseClient().SignOutAsync();
                return (200, new { ok = true });
            case "/api/license/remove" when post:
                LicenseClient.Clear();
                return (200, new { ok = true });

            case "/api/games":
                return (200, new { games = GameCache.Get(query["rescan"] == "1"), selected = Config.SelectedGameId });
            case "/api/games/select" when post:
                var pick = GameCache.Find(Str(args, "id")) ?? throw new ArgumentException("No game matched that id.");
                Config.SelectedGameId = pick.Id;
                Config.Save();
                return (200, pick);
            case "/api/games/add" when post:
                var added = GameCache.AddManual(Str(args, "path")) ?? throw new ArgumentException("No .exe found at that path.");
                Config.SelectedGameId = added.Id;
                Config.Save();
                return (200, added);

            case "/api/tweaks":
                return (200, TweakRegistry.All(Config).Select(t =>
                {
                    var (name, explanation) = TweakText.For(t, Config.Language);
                    return new { t.Id, name, explanation, t.Category, t.Impact, t.Risk, t.RequiresReboot, t.RequiresAdmin, t.RequiresGame, t.SessionScoped };
                }));
            case "/api/scan":
                return (200, (await _engine.DetectAsync(Selected())).Select(r => new { r.Tweak.Id, r.Tweak.Name, r.State }));
            case "/api/boost" when post:
                var confirmed = Strs(args, "confirm");
                var profileToRun = TweakRegistry.ParseProfile(OptStr(args, "profile") ?? Config.Profile);
                var game = Selected();
                var report = _lastBoost = await _engine.BoostAsync(profileToRun, game, t => Task.FromResult(confirmed.Contains(t.Id)));
                PerformanceJournal.Record(JournalKind.Tweak, $"Boost — {profileToRun}",
                    $"{report.Applied} applied · {report.Skipped} skipped · {report.Problems} problem(s)", game?.Name);
                return (200, report);
            case "/api/tweaks/apply" when post:
                var id = Str(args, "id");
                var yes = Opt(args, "confirm")?.GetBoolean() ?? false;
                var applied = await _engine.ApplyOneAsync(id, Selected(), _ => Task.FromResult(yes));
                foreach (var r in applied) PerformanceJournal.Record(JournalKind.Tweak, $"{r.TweakId}: {r.Status}", r.Message);
                return (200, applied);
            case "/api/restore" when post:
                var restored = await _engine.RestoreAllAsync(GameCache.Get());
                PerformanceJournal.Record(JournalKind.Tweak, "Restore", $"{restored.Count(r => r.Status == TweakStatus.Reverted)} item(s) put back");
                return (200, restored);

            case "/api/auto":
                if (post)
                {
                    if (Bool(args, "on")) StartAuto();
                    else _watchdog?.Stop();
                }
                return (200, new { on = _watchdog?.IsRunning ?? false, game = _watchdog?.CurrentGame?.Name });

            case "/api/tools":
                return (200, Toolbox.Catalogue);
            case "/api/tools/run" when post:
                return (200, await Toolbox.RunAsync(Str(args, "id")));
            case "/api/tools/action" when post:
                return (200, Toolbox.RunAction(Str(args, "id")));

            case "/api/advance" when post:
                if (_advance.Running) return (409, new { error = "An Advance run is already going." });
                var options = Opt(args, "options") is { } o ? o.Deserialize<AdvanceOptions>(J) ?? new() : new AdvanceOptions();
                var advanceGame = Selected();
                var advanced = await _advance.RunAsync(options, advanceGame);
                PerformanceJournal.Record(JournalKind.Tweak, "Advance boost", advanced.Headline, advanceGame?.Name);
                return (200, advanced);

            case "/api/autotune":
                if (post)
                {
                    var tuneGame = Selected() ?? throw new ArgumentException("Select a game first.");
                    _ = _autoTune.RunAsync(tuneGame, TweakRegistry.ParseProfile(OptStr(args, "profile") ?? Config.Profile), Int(args, "seconds", 30));
                }
                return (200, _autoTune.State);
            case "/api/autotune/reset" when post:
                _autoTune.Reset();
                return (200, _autoTune.State);

            case "/api/bench" when post:
                var benchGame = Selected() ?? throw new ArgumentException("Select a game first.");
                var (result, error) = await new PresentMonBench().CaptureAsync(benchGame.ExeName, Int(args, "seconds", 30), OptStr(args, "label") ?? "before");
                if (result is null) return (200, new { error });
                PerformanceJournal.Record(JournalKind.SessionEnded, $"FPS capture ({result.Label})", result.Summary, benchGame.Name, result.AvgFps, result.OnePercentLowFps);
                return (200, result);
            case "/api/bench/history":
                return (200, await PresentMonBench.LoadHistoryAsync());

            case "/api/cache":
                return (200, CacheCleaner.Scan());
            case "/api/cache/clean" when post:
                return (200, CacheCleaner.Clean(Strs(args, "ids")));
            case "/api/shaders":
                return (200, ShaderCache.Scan());
            case "/api/shaders/clear" when post:
                return (200, ShaderCache.Clear(Opt(args, "ids") is null ? null : Strs(args, "ids")));
            case "/api/display":
                return (200, DisplayDoctor.Run());
            case "/api/display/max" when post:
                return (200, Outcome(DisplayDoctor.SetMax(Str(args, "device"))));
            case "/api/input":
                return (200, InputLab.Read());

            case "/api/memory":
                return (200, MemoryManager.Sample());
            case "/api/memory/free" when post:
                return (200, Str(args, "what") switch
                {
                    "standby" => new List<MemoryAction> { MemoryManager.PurgeStandbyList() },
                    "working-sets" => new List<MemoryAction> { MemoryManager.EmptyWorkingSets() },
                    "modified" => new List<MemoryAction> { MemoryManager.FlushModifiedList() },
                    "all" => MemoryManager.FreeAll(),
                    _ => throw new ArgumentException("what is one of standby, working-sets, modified, all."),
                });

            case "/api/network/targets":
                return (200, NetworkTester.DefaultTargets);
            case "/api/network/ping" when post:
                var targets = Opt(args, "targets")?.Deserialize<List<PingTarget>>(J);
                return (200, await NetworkTester.PingAllAsync(targets));
            case "/api/network/dns" when post:
                return (200, await NetworkTester.BenchmarkDnsAsync());
            case "/api/network/session":
                return (200, _session.Read());
            case "/api/network/session/start" when post:
                _session.Start(new PingTarget(OptStr(args, "name") ?? Str(args, "host"), Str(args, "host"), OptStr(args, "region") ?? ""));
                return (200, _session.Read());
            case "/api/network/session/stop" when post:
                _session.Stop();
                return (200, _session.Read());

            case "/api/overlays":
                var found = OverlayDetector.Scan();
                return (200, new { found, verdict = OverlayDetector.Verdict(found) });
            case "/api/overlays/close" when post:
                return (200, Outcome(OverlayDetector.Close(Str(args, "id"))));

            case "/api/presets":
                var installed = GameCache.Get().Select(g => new GameInfoLike(g.ExeName, g.ExePath));
                return (200, GamePresets.Detect(installed).Select(m => new { m.Preset, m.Installed, m.FoundAt, pageFile = GamePresets.PageFileAdvice(m.Preset) }));
            case "/api/presets/run" when post:
                return (200, GamePresets.Run(Str(args, "actionId")));

            case "/api/profile" when !post:
                var profiled = GameCache.Find(query["game"] ?? throw new ArgumentException("Pass ?game=<id>.")) ?? throw new ArgumentException("No game matched that id.");
                return (200, new { profile = GameProfileStore.For(profiled), configured = GameProfileStore.IsConfigured(profiled.Id) });
            case "/api/profile" when post:
                var sent = args.ValueKind == JsonValueKind.Object ? args.Deserialize<GameProfile>(J) : null;
                return (200, GameProfileStore.Save(sent is { GameId.Length: > 0 } ? sent : throw new ArgumentException("Send a game profile with its gameId.")));
            case "/api/profile/forget" when post:
                return (200, new { ok = GameProfileStore.Forget(Str(args, "gameId")) });

            case "/api/journal":
                return (200, new { entries = PerformanceJournal.Load(), trends = PerformanceJournal.Trends() });
            case "/api/journal/clear" when post:
                return (200, new { ok = PerformanceJournal.Clear() });

            case "/api/process" when !post:
                return (200, ProcessBooster.Inspect(query["exe"] ?? throw new ArgumentException("Pass ?exe=<name>.")));
            case "/api/process/boost" when post:
                return (200, ProcessBooster.Boost(Str(args, "exe")));
            case "/api/process/release" when post:
                return (200, ProcessBooster.Release(Str(args, "exe")));

            case "/api/thermal":
                return (200, await ThermalWatch.ReadAsync());

            case "/api/report" when post:
                var reportGame = Selected();
                var history = await PresentMonBench.LoadHistoryAsync();
                BenchResult? Last(string label) => history.FirstOrDefault(h => h.Game == reportGame?.ExeName && h.Label == label);
                var rows = (_lastBoost?.Results ?? new List<TweakResult>())
                    .Select(r => (TweakRegistry.ById(r.TweakId, Config)?.Name ?? r.TweakId, r.Message, r.Status.ToString())).ToList();
                return (200, new { path = SessionReport.Save(SessionReport.Build(_lastBoost, Last("before"), Last("after"), rows)) });

            case "/api/update":
                return (200, _lastCheck = await _updater.CheckAsync());
            case "/api/update/download" when post:
                var installer = _lastCheck?.Installer ?? throw new ArgumentException("Check for an update first.");
                _ = _updater.DownloadAsync(installer);
                return (200, _updater.Progress);
            case "/api/update/install" when post:
                if (_updater.Progress is not { Stage: UpdateStage.Ready, FilePath: { } file })
                    throw new ArgumentException("Download the update first.");
                if (_updater.Install(file)) _quit();
                return (200, _updater.Progress);
            case "/api/update/progress":
                return (200, _updater.Progress);
        }
        return (404, new { error = "No such endpoint: " + method + " " + path });
    }

    // ----- arguments: a missing or wrong one is a 400 -----

    static JsonElement? Opt(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    static string? OptStr(JsonElement args, string name) => Opt(args, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    static string Str(JsonElement args, string name) =>
        OptStr(args, name) is { Length: > 0 } s ? s : throw new ArgumentException($"'{name}' is required.");

    static bool Bool(JsonElement args, string name) =>
        Opt(args, name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean() : throw new ArgumentException($"'{name}' must be true or false.");

    static int Int(JsonElement args, string name, int fallback) =>
        Opt(args, name) is { } v ? (v.TryGetInt32(out var n) && n > 0 ? n : throw new ArgumentException($"'{name}' must be a positive number.")) : fallback;

    static List<string> Strs(JsonElement args, string name) =>
        Opt(args, name) is not { } v ? new()
        : v.ValueKind == JsonValueKind.Array && v.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String)
            ? v.EnumerateArray().Select(e => e.GetString()!).ToList()
            : throw new ArgumentException($"'{name}' must be a list of strings.");
}
