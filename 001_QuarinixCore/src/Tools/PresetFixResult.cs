namespace Quarinix.Core.Tools;

/// <summary>Outcome of running a preset fix move on disk.</summary>
public sealed record PresetFixResult(
    string Id,
    bool Ok,
    long BytesFreed,
    int FilesDeleted,
    string Message);
