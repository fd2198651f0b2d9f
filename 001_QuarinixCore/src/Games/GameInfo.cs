/*
 * Immutable record describing one detected game; ExePath drives the derived file name, folder and
 * on-disk existence check.
 */
namespace Quarinix.Core.Games;

public sealed record GameInfo(
    string Id,        // "steam-730" | "epic-Fortnite" | "riot-valorant" | "manual-<exe>"
    string Name,
    string ExePath,
    GameStore Store,
    string? AppId = null)
{
    /// <summary>The exe image name.</summary>
    public string ExeName => Path.GetFileName(ExePath);
    /// <summary>
    /// Falls back to an empty string when ExePath has no parent directory, such as a drive root.
    /// </summary>
    public string Dir => Path.GetDirectoryName(ExePath) ?? "";
    /// <summary>
    /// Hits the disk on every read, so GameCache uses it to drop entries whose executable was
    /// removed.
    /// </summary>
    public bool Exists => File.Exists(ExePath);
}
