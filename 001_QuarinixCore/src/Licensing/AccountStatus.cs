using System.Collections.Generic;

namespace Quarinix.Core.Licensing;

/// <summary>Account state: holder details and the licence keys issued to the account.</summary>
public sealed record AccountStatus(
    bool Ok,
    string Message,
    string? Username = null,
    string? Email = null,
    bool HasKey = false,
    IReadOnlyList<AccountKey>? Keys = null)
{
    /// <summary>
    /// Failure result: Ok is false; user details and keys stay null, HasKey false.
    /// </summary>
    public static AccountStatus Fail(string msg) => new(false, msg);
}
