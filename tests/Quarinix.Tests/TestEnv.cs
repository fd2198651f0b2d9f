using System.Runtime.CompilerServices;
using Quarinix.Core;
using Quarinix.Core.State;

namespace Quarinix.Tests;

/// <summary>
/// Runs before any test: the tests get their own HOME, XDG_DATA_HOME and TMPDIR, so the user's
/// config, licence, HKCU registry and temp folder are never touched.
/// </summary>
static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "quarinix-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var (name, sub) in new[] { ("HOME", "home"), ("XDG_DATA_HOME", "data"), ("TMPDIR", "tmp") })
        {
            var dir = Path.Combine(Root, sub);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable(name, dir);
        }
        // The network tools measure this machine only: a loopback host, and a resolver the DNS
        // tests answer themselves.
        new QuarinixConfig
        {
            NetworkTestHost = "127.0.0.1",
            DnsServers = new() { ["Local"] = LocalResolver },
            ConfigVersion = 1,
        }.Save();
    }

    public const string LocalResolver = "127.0.0.2";

    /// <summary>A fresh folder of the test's own.</summary>
    public static string NewDir(string name)
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>An engine whose snapshots live in a folder of the test's own.</summary>
    public static BoostEngine Engine(QuarinixConfig? config = null) =>
        new(new SnapshotStore(NewDir("snaps")), config ?? new QuarinixConfig());
}
