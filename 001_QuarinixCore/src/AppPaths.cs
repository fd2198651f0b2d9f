using System;
using System.IO;

namespace Quarinix.Core;

/// <summary>Where Quarinix keeps things. User settings vs machine-wide state are kept apart on purpose.</summary>
public static class AppPaths
{
    /// <summary>
    /// Static initialisers run in textual order, so ProgramData must stay above State, Logs, Bench
    /// and ToolsData, which are built on it.
    /// </summary>
    public static string ProgramData { get; } = EnsureDir(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quarinix"));

    /// <summary>Tweak snapshots. Kept under ProgramData, never next to the working directory.</summary>
    public static string State { get; } = EnsureDir(Path.Combine(ProgramData, "state"));

    public static string Logs { get; } = EnsureDir(Path.Combine(ProgramData, "logs"));
    public static string Bench { get; } = EnsureDir(Path.Combine(ProgramData, "bench"));

    /// <summary>Per-user settings. Never under ProgramData, which any local user could rewrite.</summary>
    public static string UserData { get; } = EnsureDir(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarinix"));

    /// <summary>
    /// These file paths are recomputed on every access and nothing creates the files; only the
    /// UserData folder itself is ensured.
    /// </summary>
    public static string ConfigFile => Path.Combine(UserData, "config.json");
    public static string LicenseFile => Path.Combine(UserData, "license.json");
    public static string AccountFile => Path.Combine(UserData, "account.json");
    /// <summary>
    /// Tools resolves against the install directory and is never created, unlike ToolsData.
    /// </summary>
    public static string Tools => Path.Combine(AppContext.BaseDirectory, "tools");
    public static string ToolsData { get; } = EnsureDir(Path.Combine(ProgramData, "tools"));

    // Best-effort: an unwritable location just means the feature that needed it degrades gracefully.
    private static string EnsureDir(string p) { try { Directory.CreateDirectory(p); } catch { } return p; }
}
