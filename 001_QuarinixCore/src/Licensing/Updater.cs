using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quarinix.Core.Licensing;

/// <summary>
/// Updates Quarinix in place: ask the server what the latest version is, check
/// which one is installed, and if the latest is newer offer it. This uses the
/// server's own <c>/api/version</c>, so there is nothing left to fall back to.
///
/// A download here is never run unless its SHA-256 matches the one the server
/// published, and that is the only thing that makes it run.
/// </summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly string _server;

    public UpdateProgress Progress { get; private set; } =
        new(UpdateStage.Idle, 0, 0, 0, "Nothing to do.");

    /// <param name="serverUrl">Server to ask; defaults to the configured one.</param>
    public Updater(string? serverUrl = null, HttpClient? http = null)
    {
        // The trailing slash is trimmed so that appending "/api/version" does not produce a double
        // slash.
        _server = (serverUrl ?? QuarinixConfig.Load().ServerUrl ?? "https://www.vendor-updates.example").TrimEnd('/');
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>What is installed right now, as <c>Major.Minor.Patch.Build</c>.</summary>
    public static string InstalledVersion => LicenseClient.AppVersion;

    /// <summary>
    /// Ask the server for the latest version and say whether this copy is behind.
    /// A result with <c>Ok == false</c> means the question could not be answered
    /// (offline, server down) — it is never reported as "up to date".
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        Progress = new UpdateProgress(UpdateStage.Checking, 0, 0, 0, "Asking the server what the latest version is…");

        try
        {
            using var ask = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The check is capped at 15 seconds, separately from the client's 10-minute timeout.
            // That longer timeout is sized for the download.
            ask.CancelAfter(TimeSpan.FromSeconds(15));            // an offline check must not hang

            using var response = await _http.GetAsync(_server + "/api/version", ask.Token);
            if (!response.IsSuccessStatusCode)
            {
                Progress = new UpdateProgress(UpdateStage.Idle, 0, 0, 0, "The server did not answer.");
                return Fail($"The update server answered {(int)response.StatusCode}.");
            }

            var payload = JsonSerializer.Deserialize<VersionPayload>(await response.Content.ReadAsStringAsync(ask.Token), J);
            if (payload?.Version is null)
            {
                Progress = new UpdateProgress(UpdateStage.Idle, 0, 0, 0, "The server sent no version.");
                return Fail("The server did not say what the latest version is.");
            }

            // Only a strictly newer server version counts. An equal or older one reports "Up to
            // date."
            var behind = IsNewer(payload.Version, InstalledVersion);
            Progress = new UpdateProgress(UpdateStage.Idle, 0, 0, 0,
                behind ? $"Version {payload.Version} is available." : "Up to date.");

            return new UpdateCheck(
                Ok:        true,
                Available: behind,
                Installed: InstalledVersion,
                Latest:    payload.Version,
                Notes:     payload.Notes,
                Notice:    payload.Notice,
                Forced:    payload.ForceUpdate,
                Installer: payload.Installer,
                Message:   behind
                    ? $"Quarinix Boost {payload.Version} is out. You are on {InstalledVersion}."
                    : $"You are on the latest version ({InstalledVersion}).");
        }
        catch (Exception e)
        {
            Progress = new UpdateProgress(UpdateStage.Idle, 0, 0, 0, "Could not reach the update server.");
            return Fail($"Could not reach the update server: {e.Message}");
        }
    }

    private UpdateCheck Fail(string message) =>
        new(Ok: false, Available: false, Installed: InstalledVersion, Latest: null,
            Notes: null, Notice: null, Forced: false, Installer: null, Message: message);

    /// <summary>Strictly newer, comparing <c>Major.Minor.Patch.Build</c>.</summary>
    internal static bool IsNewer(string candidate, string installed)
    {
        // Pieces are split on '.', '-' and '+', and a piece that is not a number counts as 0. The
        // list is then padded or cut to four. For example, "2.1-beta" becomes [2,1,0,0], the same
        // as "2.1".
        static int[] Parts(string v) =>
            v.Split('.', '-', '+').Select(p => int.TryParse(p, out var n) ? n : 0).Concat(new[] { 0, 0, 0, 0 }).Take(4).ToArray();
        var a = Parts(candidate); var b = Parts(installed);
        for (var i = 0; i < 4; i++)
        {
            if (a[i] > b[i]) return true;
            if (a[i] < b[i]) return false;
        }
        return false;                                             // identical, not newer
    }

    /// <summary>
    /// Download the installer and check its SHA-256 against the one the server
    /// published. Nothing runs unless the digests match.
    /// </summary>
    public async Task<UpdateProgress> DownloadAsync(UpdateInstaller installer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(installer.Sha256))
            return Progress = new UpdateProgress(UpdateStage.Failed, 0, 0, installer.Bytes,
                "The server did not publish a checksum for this build, so Quarinix will not run it. " +
                "Download it from the website by hand instead.");

        // A URL starting with "http" (including https) is used as is. Anything else is treated as
        // a path on the update server.
        var url = installer.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? installer.Url : _server + installer.Url;
        // The file name is keyed on the first eight characters of the published checksum, so a
        // different build gets a different file.
        var target = Path.Combine(Path.GetTempPath(),
            $"quarinix-update-{installer.Sha256[..8]}.exe");

        try
        {
            // A file left by an earlier run is reused only if it hashes to the published checksum.
            // Both sides are lowercase here, so a checksum published in uppercase still matches.
            if (File.Exists(target) && await HashAsync(target, ct) == installer.Sha256.ToLowerInvariant())
                return Progress = new UpdateProgress(UpdateStage.Ready, 100, new FileInfo(target).Length, installer.Bytes,
                    "Already downloaded and verified.", target);

            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength ?? installer.Bytes;
            long done = 0;
            // Both streams are disposed at the end of this block, so the file is flushed and
            // closed before the hash below reads it back. Hashing inside the block could read a
            // partial file.
            using (var source = await response.Content.ReadAsStreamAsync(ct))
            using (var file = File.Create(target))
            {
                var buffer = new byte[128 * 1024];

                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Content-Length is preferred and the published size is the fallback. When
                    // neither is known, total is 0 and the percentage stays 0 instead of dividing
                    // by zero. For example, 50 MB done of 200 MB gives 25.
                    Progress = new UpdateProgress(UpdateStage.Downloading, total <= 0 ? 0 : (int)(done * 100 / total),
                        done, total, $"Downloading… {done / 1048576.0:0} of {total / 1048576.0:0} MB");
                }
            }

            Progress = new UpdateProgress(UpdateStage.Verifying, 100, done, total,
                "Checking the download against the server's checksum…");

            // HashAsync returns lowercase hex, and the published checksum may be in either case.
            if (!string.Equals(await HashAsync(target, ct), installer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is ignored so that the mismatch is still reported and nothing is
                // run.
                try { File.Delete(target); } catch { }
                return Progress = new UpdateProgress(UpdateStage.Failed, 0, done, total,
                    "The download did not match the checksum the server published, so it was deleted without " +
                    "being run. Try again — a truncated download is the usual cause.");
            }

            return Progress = new UpdateProgress(UpdateStage.Ready, 100, done, total,
                "Downloaded and verified. Quarinix will close while the installer runs.", target);
        }
        catch (Exception e)
        {
            return Progress = new UpdateProgress(UpdateStage.Failed, 0, 0, installer.Bytes,
                "The download failed: " + e.Message);
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // The result is 64 lowercase hex characters, the form both comparisons above expect.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Hand control to the downloaded installer and let it replace Quarinix.
    ///
    /// The caller is expected to close Quarinix afterwards — a file cannot be
    /// replaced while it is running.
    /// </summary>
    public bool Install(string installerPath, bool silent = true)
    {
        // This returns false without touching Progress.
        if (!File.Exists(installerPath)) return false;

        try
        {
            Progress = new UpdateProgress(UpdateStage.Installing, 100, 0, 0,
                "Starting the installer. Quarinix will close now and reopen when it finishes.", installerPath);
            // SILENT shows a progress bar without a wizard; NORESTART keeps the
            // installer from rebooting the machine to finish.
            Process.Start(new ProcessStartInfo(installerPath)
            {
                Arguments = silent ? "/SILENT /NORESTART /SP-" : "",
                UseShellExecute = true,
            });
            // True only means the installer process started, not that it finished.
            return true;
        }
        catch (Exception e)
        {
            Progress = new UpdateProgress(UpdateStage.Failed, 0, 0, 0,
                "Could not start the installer: " + e.Message, installerPath);
            return false;
        }
    }

    /// <summary>
    /// Property names match regardless of case, and numbers sent as strings are still read.
    /// </summary>
    private static readonly JsonSerializerOptions J = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private sealed record VersionPayload(
        bool Ok, string? Version, string? DownloadUrl, string? Notice, bool ForceUpdate,
        UpdateInstaller? Installer, string? Notes);
}
