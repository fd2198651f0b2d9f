namespace Quarinix.Core.Licensing;

/// <summary>One downloadable release installer.</summary>
public sealed record UpdateInstaller(string Url, string Name, long Bytes, string Sha256);

/// <summary>Result of an update check.</summary>
public sealed record UpdateCheck(
    bool Ok,
    bool Available,
    string? Installed,
    string? Latest,
    string? Notes,
    string? Notice,
    bool Forced,
    UpdateInstaller? Installer,
    string Message);

/// <summary>Progress of an update download.</summary>
public sealed record UpdateProgress(
    UpdateStage Stage,
    int Percent,
    long BytesDone,
    long BytesTotal,
    string Message,
    string? FilePath = null);
