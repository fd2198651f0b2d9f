/*
 * Immutable records for license data: a token payload deserialized from JSON with computed expiry
 * and plan-label properties, a stored token with its last server check time, a validation result,
 * a saved account session, and per-account key summaries. The computed properties carry
 * JsonIgnore, so they are never serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace Quarinix.Core.Licensing;

/// <summary>Parsed payload of a Quarinix license token.</summary>
public sealed record LicenseInfo(
    [property: JsonPropertyName("key")]  string KeyMasked,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("hwid")] string Hwid,
    [property: JsonPropertyName("iat")]  long IssuedAtUnix,
    [property: JsonPropertyName("exp")]  long? ExpiresAtUnix,
    [property: JsonPropertyName("sub")]  string? Username = null)
{
    /// <summary>
    /// A null expiry means a lifetime license; Expired and DaysLeft check this first.
    /// </summary>
    [JsonIgnore] public bool Lifetime => ExpiresAtUnix is null;
    [JsonIgnore] public DateTime? ExpiresAt =>
        ExpiresAtUnix is { } e ? DateTimeOffset.FromUnixTimeSeconds(e).LocalDateTime : null;
    /// <summary>
    /// Compares UTC Unix seconds, so the license still counts as valid during its exact expiry
    /// second.
    /// </summary>
    [JsonIgnore] public bool Expired =>
        !Lifetime && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > ExpiresAtUnix!.Value;
    /// <summary>
    /// Partial days round up, so 1.2 days left gives 2; past expiry clamps to 0.
    /// </summary>
    [JsonIgnore] public int DaysLeft => Lifetime ? int.MaxValue
        : Math.Max(0, (int)Math.Ceiling((ExpiresAt!.Value - DateTime.Now).TotalDays));

    /// <summary>
    /// Unrecognized plan codes pass through unchanged.
    /// </summary>
    [JsonIgnore] public string PlanLabel => Plan switch
    {
        "lifetime"  => "Lifetime",
        "365d" or "1y" => "1 year",
        "30d"       => "30 days",
        "15d"       => "15 days",
        "7d"        => "7 days",
        "3d"        => "3 days",
        "1d"        => "1 day",
        "trial"     => "Trial",
        _           => Plan
    };
}

/// <summary>A stored token + the last server-confirmed info.</summary>
public sealed record StoredLicense(string Token, LicenseInfo Info, DateTime LastServerCheckUtc);

/// <summary>Result of a validation attempt.</summary>
public sealed record LicenseStatus(bool Valid, string Message,
    LicenseInfo? Info = null, bool OfflineGrace = false)
{
    public static LicenseStatus Invalid(string msg) => new(false, msg);
}

/// <summary>A saved account login (username + email) + its session token.</summary>
public sealed record StoredAccount(string Username, string? Email, string Token, DateTime SignedInUtc);

/// <summary>One license key tied to the signed-in account.</summary>
public sealed record AccountKey(string Key, string? PlanLabel, string? Status,
    bool Lifetime, int? DaysLeft, int Devices, int MaxDevices)
{
    /// <summary>
    /// A null or any other status is not usable.
    /// </summary>
    public bool Usable => Status is "unused" or "active";
}
