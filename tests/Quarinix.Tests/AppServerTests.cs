extern alias app;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Quarinix.Core;
using Quarinix.Core.Games;
using Quarinix.Core.Tools;
using Xunit;
using LocalServer = app::Quarinix.App.LocalServer;

namespace Quarinix.Tests;

/// <summary>The app's local server, on a free port, with counting callbacks in place of the form.</summary>
public class AppServerTests : IDisposable
{
    readonly LocalServer _server;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };
    readonly string _repo;
    int _quit, _show, _browse;

    public AppServerTests()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Quarinix.slnx"))) root = root.Parent!;
        _repo = root.FullName;
        var assets = TestEnv.NewDir("assets");
        File.WriteAllText(Path.Combine(assets, "logo.svg"), "<svg/>");

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new LocalServer(Path.Combine(_repo, "003_QuarinixApp", "public"), assets,
            () => _quit++, () => _show++, () => _browse++);
        _server.Start(port);
        _http.BaseAddress = new Uri($"http://localhost:{port}");
    }

    public void Dispose() => _server.Stop();

    async Task<(HttpStatusCode Status, JsonElement Body)> Call(string method, string path, string? body = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path)
        {
            Content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    async Task<JsonElement> Ok(string method, string path, string? body = null)
    {
        var (status, json) = await Call(method, path, body);
        Assert.True(status == HttpStatusCode.OK, $"{method} {path}: {(int)status} {json}");
        return json;
    }

    [Fact]
    public async Task Files_and_the_forms_callbacks_are_served_and_anything_else_is_404()
    {
        var page = await _http.GetAsync("/");
        Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType!.ToString());
        Assert.Equal(File.ReadAllText(Path.Combine(_repo, "003_QuarinixApp", "public", "index.html")), await page.Content.ReadAsStringAsync());
        Assert.Equal("<svg/>", await _http.GetStringAsync("/assets/logo.svg"));

        await Ok("GET", "/api/show");
        await Ok("POST", "/api/quit");
        await Ok("POST", "/api/browse");
        Assert.Equal((1, 1, 1), (_show, _quit, _browse));

        Assert.Equal(HttpStatusCode.NotFound, (await Call("GET", "/api/nothing")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/%2e%2e/src/MainForm.cs")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/missing.html")).StatusCode);
    }

    [Fact]
    public async Task Gated_jobs_answer_403_with_the_licence_message_and_bad_arguments_answer_400()
    {
        var why = (await new Quarinix.Core.Licensing.LicenseClient().StatusAsync()).Message;
        foreach (var (method, path) in new[] { ("GET", "/api/scan"), ("POST", "/api/boost"), ("POST", "/api/tweaks/apply"),
                     ("POST", "/api/advance"), ("POST", "/api/bench"), ("POST", "/api/auto"), ("POST", "/api/autotune") })
        {
            var (status, body) = await Call(method, path, "{}");
            Assert.Equal(HttpStatusCode.Forbidden, status);
            Assert.Equal(why, body.GetProperty("error").GetString());
        }
        Assert.Equal(HttpStatusCode.OK, (await Call("GET", "/api/auto")).Status);

        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/tools/run", "{ not json")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/tools/run", "{}")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/memory/free", "{\"what\":\"everything\"}")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/games/add", "{\"path\":\"/no/such.exe\"}")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/cache/clean", "{\"ids\":\"all\"}")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/config", "{\"autoBoostOnGameStart\":\"maybe\"}")).Status);
    }

    [Fact]
    public async Task Each_endpoint_family_answers_from_quarinix_core()
    {
        var system = await Ok("GET", "/api/system");
        Assert.True(system.GetProperty("admin").GetBoolean());
        Assert.Equal(Quarinix.Core.Licensing.Hwid.Pretty(), system.GetProperty("hwid").GetString());
        Assert.InRange((await Ok("GET", "/api/monitor")).GetProperty("cpuPercent").GetDouble(), 0, 100);
        Assert.InRange((await Ok("GET", "/api/health")).GetProperty("readiness").GetProperty("score").GetInt32(), 0, 100);

        try
        {
            Assert.Equal("ja", (await Ok("POST", "/api/config", "{\"language\":\"ja\"}")).GetProperty("language").GetString());
            var tweaks = await Ok("GET", "/api/tweaks");
            Assert.Equal("VBS / メモリ整合性を無効化", tweaks.EnumerateArray().Single(t => t.GetProperty("id").GetString() == "vbs-off").GetProperty("name").GetString());
        }
        finally { await Ok("POST", "/api/config", "{\"language\":\"en\"}"); }

        var exe = Path.Combine(TestEnv.NewDir("apps"), "kart.exe");
        File.WriteAllText(exe, "");
        Assert.Equal("manual-kart", (await Ok("POST", "/api/games/add", JsonSerializer.Serialize(new { path = exe }))).GetProperty("id").GetString());
        Assert.Equal("manual-kart", (await Ok("POST", "/api/games/select", "{\"id\":\"kart\"}")).GetProperty("id").GetString());
        Assert.Equal("manual-kart", (await Ok("GET", "/api/games")).GetProperty("selected").GetString());

        Assert.Equal("NothingToRevert", (await Ok("POST", "/api/restore")).EnumerateArray().Single().GetProperty("status").GetString());
        Assert.Equal("Restore", (await Ok("GET", "/api/journal")).GetProperty("entries")[0].GetProperty("title").GetString());
        Assert.True((await Ok("POST", "/api/journal/clear")).GetProperty("ok").GetBoolean());

        Assert.Equal("Pending restart check", (await Ok("POST", "/api/tools/run", "{\"id\":\"pending-reboot\"}")).GetProperty("name").GetString());
        Assert.Equal(CacheCleaner.Scan().Count, (await Ok("GET", "/api/cache")).GetArrayLength());
        Assert.Equal(60, (await Ok("GET", "/api/display")).GetProperty("monitors")[0].GetProperty("hz").GetInt32());
        Assert.True((await Ok("GET", "/api/input")).GetProperty("settings").GetArrayLength() > 0);
        Assert.True((await Ok("GET", "/api/memory")).GetProperty("totalMb").GetInt64() > 0);
        Assert.Equal(MemoryManager.FreeAll().Count, (await Ok("POST", "/api/memory/free", "{\"what\":\"all\"}")).GetArrayLength());
        Assert.StartsWith("No overlays", (await Ok("GET", "/api/overlays")).GetProperty("verdict").GetString());
        Assert.Equal(GamePresets.All.Count, (await Ok("GET", "/api/presets")).GetArrayLength());

        var profile = (await Ok("GET", "/api/profile?game=manual-kart")).GetProperty("profile");
        Assert.Equal("Balanced", profile.GetProperty("profile").GetString());
        var changed = profile.GetRawText().Replace("\"Balanced\"", "\"Competitive\"");
        Assert.Equal("Competitive", (await Ok("POST", "/api/profile", changed)).GetProperty("profile").GetString());
        Assert.True((await Ok("GET", "/api/profile?game=manual-kart")).GetProperty("configured").GetBoolean());
        Assert.True((await Ok("POST", "/api/profile/forget", "{\"gameId\":\"manual-kart\"}")).GetProperty("ok").GetBoolean());

        Assert.Equal(JsonValueKind.Null, (await Ok("GET", "/api/process?exe=kart.exe")).ValueKind);
        Assert.Equal(Environment.ProcessorCount, (await Ok("GET", "/api/thermal")).GetProperty("cpu").GetProperty("cores").GetInt32());
        Assert.True(File.Exists((await Ok("POST", "/api/report")).GetProperty("path").GetString()));
    }

    [Fact]
    public async Task A_profile_file_that_cannot_be_read_is_left_as_it_is_when_a_profile_is_saved()
    {
        var file = Path.Combine(AppPaths.UserData, "game-profiles.json");
        const string HalfWritten = "{\"manual-other\":{\"gameId\":\"manual-other\",\"profile\":\"Competitive\"},\"manual-x\":{\"gam";
        File.WriteAllText(file, HalfWritten);
        try
        {
            var (status, _) = await Call("POST", "/api/profile", "{\"gameId\":\"manual-kart\",\"gameName\":\"Kart\",\"profile\":\"Safe\"}");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal(HalfWritten, File.ReadAllText(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task The_update_check_asks_the_configured_server()
    {
        var installers = TestEnv.NewDir("app-installers");
        File.WriteAllBytes(Path.Combine(installers, "QuarinixSetup-42.0.0.exe"), new byte[1000]);
        var url = LicenseServerTests.StartServer(_repo, installers, out var server);
        var config = QuarinixConfig.Load();
        config.ServerUrl = url;
        config.Save();
        try
        {
            var app = new LocalServer(Path.Combine(_repo, "003_QuarinixApp", "public"), TestEnv.NewDir("a"), () => { }, () => { }, () => { });
            var port = new Uri(url).Port + 1;
            app.Start(port);
            using var http = new HttpClient();
            var check = JsonDocument.Parse(await http.GetStringAsync($"http://localhost:{port}/api/update")).RootElement;
            Assert.True(check.GetProperty("available").GetBoolean());
            Assert.Equal("42.0.0", check.GetProperty("latest").GetString());
            app.Stop();
        }
        finally
        {
            server.Kill();
            config.ServerUrl = QuarinixConfig.LiveServerUrl;
            config.Save();
        }
    }

    [Fact]
    public async Task Advance_boost_behind_the_check_measures_readiness_before_and_after()
    {
        var engine = TestEnv.Engine();
        try
        {
            var report = await new AdvanceBoost(engine).RunAsync(new AdvanceOptions { CreateRestorePoint = false, ClearShaders = false });
            Assert.Equal("measure-before", report.Stages.First().Id);
            Assert.Equal("measure-after", report.Stages.Last().Id);
            Assert.True(report.After.Score > report.Before.Score);
            Assert.Equal(0.5, report.TimerMs);
        }
        finally { await engine.RestoreAllAsync(); }
    }
}
