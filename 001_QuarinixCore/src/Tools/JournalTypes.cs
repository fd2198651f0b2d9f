namespace Quarinix.Core.Tools;

/// <summary>
/// One thing that happened, and roughly what it did to the game.
/// </summary>
public sealed record JournalEntry(
    DateTime At,
    JournalKind Kind,
    string Title,
    string Detail,
    string? Game = null,
    double? AvgFps = null,
    double? LowFps = null);

/// <summary>
/// These are the kinds a JournalEntry can have. Game, AvgFps and LowFps default to null when not
/// given.
/// </summary>
public enum JournalKind
{
    Tweak,

    GameDetected,

    SessionEnded,

    Advice,
}
