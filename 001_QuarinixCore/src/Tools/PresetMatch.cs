namespace Quarinix.Core.Tools;

/// <summary>A preset paired with whether its install path exists right now.</summary>
public sealed record PresetMatch(
    GamePreset Preset,
    bool Installed,
    string? FoundAt);
