using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Quarinix.Cli;
using Quarinix.Core;
using Quarinix.Core.Licensing;
using Xunit;

namespace Quarinix.Tests;

/// <summary>The licence and update jobs against the server stand-in, started on a free loopback port.</summary>
public class LicenseServerTests : IDisposable
{
    readonly Process _server;
    readonly string _installers = TestEnv.NewDir("installers");
    readonly string _url;

    public LicenseServerTests()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Quarinix.slnx"))) root = root.Parent!;
        _url = StartServer(root.FullName, _installers, out _server);
        var config = QuarinixConfig.Load();
        config.ServerUrl = _url;
        config.Save();
    }

    /// <summary>Also used by the app's tests: the stand-in on a free port, answering before this returns.</summary>
    internal static string StartServer(string repo, string installers, out Process server)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = Process.Start(new ProcessStartInfo(
            Path.Combine(repo, "stubs", "QuarinixServer", "bin", "Debug", "net48", "QuarinixServer.exe"), $"{port} {installers}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var url = $"http://127.0.0.1:{port}";
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(url + "/api/version").GetAwaiter().GetResult(); break; }
            catch { Thread.Sleep(100); }
        }
        return url;
    }

    public void Dispose()
    {
        try { _server.Kill(); } catch { }
        var config = QuarinixConfig.Load();
        config.ServerUrl = QuarinixConfig.LiveServerUrl;
        config.Save();
    }

    static async Task<string> Run(string sub, string? key = null, string? password = null)
    {
        var output = new StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        try { await new Commands().LicenseAsync(sub, key, password); }
        finally { Console.SetOut(old); }
        return output.ToString();
    }

    [Fact]
    public async Task Licence_commands_show_the_servers_refusal_or_their_own_answer_and_store_nothing()
    {
        foreach (var sub in new[] { "signin", "login" })
        {
            var refused = await Run(sub, "player", "secret");
            Assert.Contains("✘ This stand-in server activates no licence", refused);
        }
        Assert.False(File.Exists(AppPaths.AccountFile));
        Assert.False(File.Exists(AppPaths.LicenseFile));

        Assert.Contains("✘ Sign in first", await Run("key", "COZ-AAAAA-BBBBB-CCCCC-DDDDD"));
        Assert.Contains("✘ Invalid key format", await Run("activate", "abc"));
        Assert.Contains("✘ This stand-in server", await Run("activate", "COZ-AAAAA-BBBBB-CCCCC-DDDDD"));
        Assert.Contains("✘ No licence on this machine", await Run("status"));
        Assert.Contains("Licence removed", await Run("remove"));
        Assert.Contains(Hwid.Pretty(), await Run("hwid"));
        Assert.False((await new LicenseClient().StatusAsync()).Valid);
    }

    [Fact]
    public async Task An_update_is_found_downloaded_and_verified_and_a_bad_checksum_is_deleted()
    {
        File.WriteAllBytes(Path.Combine(_installers, "QuarinixSetup-0.9.0.exe"), new byte[100]);
        var bytes = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(_installers, "QuarinixSetup-99.1.0.exe"), bytes);

        var updater = new Updater();
        var check = await updater.CheckAsync();
        Assert.True(check.Ok && check.Available);
        Assert.Equal("99.1.0", check.Latest);
        Assert.Equal(bytes.Length, check.Installer!.Bytes);

        var ready = await updater.DownloadAsync(check.Installer);
        Assert.Equal(UpdateStage.Ready, ready.Stage);
        Assert.Equal(bytes, File.ReadAllBytes(ready.FilePath!));
        File.Delete(ready.FilePath!);

        var forged = check.Installer with { Sha256 = new string('a', 64) };
        var failed = await updater.DownloadAsync(forged);
        Assert.Equal(UpdateStage.Failed, failed.Stage);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"quarinix-update-{forged.Sha256[..8]}.exe")));

        _server.Kill();
        _server.WaitForExit();
        var offline = await updater.CheckAsync();
        Assert.False(offline.Ok);
        Assert.DoesNotContain("latest version", offline.Message);
    }
}
