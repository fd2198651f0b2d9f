namespace Quarinix.Core.Tools;

/// <summary>What the monitor reports as actually <em>in use</em>, not what it claims to support.</summary>
public sealed record MonitorReport(
    string DeviceName,
    string Name,
    bool Primary,
    int Width, int Height, int Hz,
    int MaxHz,
    int NativeWidth, int NativeHeight,
    int BitDepth,
    int ScalePercent,
    IReadOnlyList<int> AvailableHz,
    HealthLevel Level,
    string Verdict);

/// <summary>What the display subsystem is actually doing today.</summary>
public sealed record DisplayReport(
    List<MonitorReport> Monitors,
    List<HealthItem> Findings,
    string Headline,
    bool VrrLikely);
