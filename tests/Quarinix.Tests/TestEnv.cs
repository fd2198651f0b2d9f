using System.Runtime.CompilerServices;
using Quarinix.Core;
using Quarinix.Core.State;

namespace Quarinix.Tests;

/// <summary>
/// Runs before any test: the tests get their own HOME, XDG_DATA_HOME and TMPDIR, so the user's
/// config, licence, HKCU registry and temp folder are never touched. The machine-wide folder
/// (AppPaths.ProgramData) is the real one: it is copied first and put back when the run ends.
/// </summary>
static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "quarinix-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

    // Read before AppPaths is first touched, which creates the folder.
    static readonly string ProgramData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quarinix");
    static readonly string Saved = Path.Combine(Root, "programdata-before");
    static int _ended;

    [ModuleInitializer]
    internal static void Init()
    {
        if (Directory.Exists(ProgramData)) Copy(ProgramData, Saved);
        AppDomain.CurrentDomain.DomainUnload += (_, __) => End();
        AppDomain.CurrentDomain.ProcessExit += (_, __) => End();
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

    /// <summary>Puts the machine-wide folder back as it was and removes the tests' own root.</summary>
    static void End()
    {
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        if (Directory.Exists(ProgramData)) Directory.Delete(ProgramData, true);
        if (Directory.Exists(Saved)) Copy(Saved, ProgramData);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(to + dir.Substring(from.Length));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, to + file.Substring(from.Length));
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
