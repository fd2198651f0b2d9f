using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Quarinix.Core;

public sealed class QuarinixConfig
{
    public string Language { get; set; } = "en";
    public string? SelectedGameId { get; set; }
    public string? ManualExePath { get; set; }
    public string Profile { get; set; } = "balanced";
    public string ServerUrl { get; set; } = LiveServerUrl;
    public bool AutoBoostOnGameStart { get; set; } = true;

    /// <summary>Extra process names the user wants Lite mode to close while gaming.</summary>
    public List<string> ExtraReap { get; set; } = new();

    /// <summary>Process names the user refuses to let Quarinix touch.</summary>
    public List<string> NeverReap { get; set; } = new();

    /// <summary>Bumped whenever a default changes. Older saved configs get migrated once.</summary>
    public int ConfigVersion { get; set; }

    // Off by default: Discord is often a player's only voice channel, so closing it mid-call is unwelcome.
    public bool ReapChatApps { get; set; } = false;

    /// <summary>The host the network tools (MTU, packet loss, route) measure.</summary>
    public string NetworkTestHost { get; set; } = "1.1.1.1";

    /// <summary>The resolvers the DNS race times, name → IP address, in the order listed.</summary>
    public Dictionary<string, string> DnsServers { get; set; } = new()
    {
        ["Cloudflare"] = "1.1.1.1",
        ["Google"] = "8.8.8.8",
        ["Quad9"] = "9.9.9.9",
        ["OpenDNS"] = "208.67.222.222",
        ["AdGuard"] = "94.140.14.14",
    };

    public const string LiveServerUrl = "https://www.gamebooster.example";
    private const string DevServerUrl = "http://localhost:8787";

    public static QuarinixConfig Load()
    {
        try
        {
            // A missing file, unreadable JSON or a null result all fall back to defaults; only a
            // config read from disk is migrated.
            if (File.Exists(AppPaths.ConfigFile))
                return (JsonSerializer.Deserialize<QuarinixConfig>(File.ReadAllText(AppPaths.ConfigFile), J) ?? new QuarinixConfig()).Migrate();
        }
        catch { }
        // A fresh default already carries LiveServerUrl, so if it is saved with ConfigVersion 0, a
        // later migration changes only the version.
        return new QuarinixConfig();
    }

    // ConfigVersion 1: the server URL now points at the deployed site. Anyone who still carries the
    // old dev default moves over, while a deliberately-entered URL is left alone.
    private QuarinixConfig Migrate()
    {
        if (ConfigVersion >= 1) return this;
        if (string.IsNullOrWhiteSpace(ServerUrl)
            || ServerUrl.TrimEnd('/').Equals(DevServerUrl, StringComparison.OrdinalIgnoreCase))
            ServerUrl = LiveServerUrl;
        ConfigVersion = 1;
        // Saving at once stops the migration from rerunning on every load; if the write fails, it
        // simply runs again next time.
        Save();
        return this;
    }

    public void Save()
    {
        try { File.WriteAllText(AppPaths.ConfigFile, JsonSerializer.Serialize(this, J)); }
        catch { }
    }

    /// <summary>
    /// Case-insensitive names let hand-edited files with different casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}
