using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Quarinix.Core.Licensing;

/// <summary>
/// Talks to the Quarinix licence server (the website, /api/activate | /api/verify) and keeps a copy
/// of the last known-good token locally so the app also works until the offline grace period runs
/// out (3 days without reaching the server).
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// ECDSA P-256 public key (SPKI, base64) of the TRUSTED Quarinix server. Only tokens signed with
    /// the matching private key, which never leaves that server, are accepted.
    ///
    /// Safe to ship in clients. It DOES change if the licence server's signing key is ever
    /// regenerated — rebuild and reship clients then.
    /// </summary>
    public const string ServerPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEF7kOSHPUlFdJY0WKPgfLYDpbKXrx88DIeEZLEvkcUPU/nwpv8KsBqN33qQyoZBSRuxZsIRb8a7mGvasRF1w/6Q==";

    private static readonly JsonSerializerOptions J = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly string _serverUrl;
    private readonly string? _publicKey;
    private readonly HttpClient _http;

    /// <param name="publicKeyOverride">
    /// Developer escape hatch only (local testing against a dev server): overrides the pinned
    /// ServerPublicKeySpkiBase64. Never use a real key here.
    /// </param>
    public LicenseClient(string? serverUrl = null, string? publicKeyOverride = null, HttpClient? http = null)
    {
        var cfg = QuarinixConfig.Load();
        _serverUrl = (serverUrl ?? cfg.ServerUrl).TrimEnd('/');
        _publicKey = string.IsNullOrWhiteSpace(publicKeyOverride)
            ? (string.IsNullOrWhiteSpace(ServerPublicKeySpkiBase64) ? null : ServerPublicKeySpkiBase64)
            : publicKeyOverride;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    // =====================================================================
    // Local store
    // =====================================================================

    public static StoredLicense? LoadStored()
    {
        try
        {
            if (!File.Exists(AppPaths.LicenseFile)) return null;
            return JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(AppPaths.LicenseFile), J);
        }
        catch { return null; }
    }

    private static void Store(StoredLicense l)
    {
        try { File.WriteAllText(AppPaths.LicenseFile, JsonSerializer.Serialize(l, J)); } catch { }
    }

    public static void Clear()
    {
        try { if (File.Exists(AppPaths.LicenseFile)) File.Delete(AppPaths.LicenseFile); } catch { }
    }

    // =====================================================================
    // Server calls
    // =====================================================================

    /// <summary>Activate with a licence key. Binds this machine's HWID on success.</summary>
    public async Task<LicenseStatus> ActivateAsync(string key, CancellationToken ct = default)
    {
        key = NormalizeKey(key);
        if (key.Length < 8) return LicenseStatus.Invalid("Invalid key format");

        ServerResponse? res;
        try
        {
            var r = await _http.PostAsJsonAsync(_serverUrl + "/api/activate",
                new ActivateRequest(key, Hwid.Get(), AppVersion), ct);
            res = await r.Content.ReadFromJsonAsync<ServerResponse>(cancellationToken: ct);
        }
        catch (Exception ex) { return LicenseStatus.Invalid("Cannot reach the server: " + ex.Message); }

        if (res is null || !res.ok || string.IsNullOrEmpty(res.token))
            return LicenseStatus.Invalid(res?.error ?? res?.message ?? "The server rejected this key");

        var info = ReadPayload(res.token);
        if (info is null) return LicenseStatus.Invalid("Could not read the token the server returned");
        if (_publicKey is not null && !VerifySignature(res.token, _publicKey))
            return LicenseStatus.Invalid("Token signature is invalid — this server may not be genuine");

        Store(new StoredLicense(res.token, info, DateTime.UtcNow));
        return new LicenseStatus(true, "Activated (" + info.PlanLabel + ")", info, false);
    }

    /// <summary>
    /// Sign in with a Quarinix account's username + password, as an ALTERNATIVE to pasting a key.
    /// The account's licence is bound to this machine.
    /// </summary>
    public async Task<LicenseStatus> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return LicenseStatus.Invalid("Enter both a username and a password");

        ServerResponse? res;
        try
        {
            var r = await _http.PostAsJsonAsync(_serverUrl + "/api/app/login",
                new LoginRequest(username.Trim(), password, Hwid.Get(), AppVersion), ct);
            res = await r.Content.ReadFromJsonAsync<ServerResponse>(cancellationToken: ct);
        }
        catch (Exception ex) { return LicenseStatus.Invalid("Cannot reach the server: " + ex.Message); }

        if (res is null || !res.ok || string.IsNullOrEmpty(res.token))
            return LicenseStatus.Invalid(res?.error ?? res?.message ?? "Sign-in failed");

        var info = ReadPayload(res.token);
        if (info is null) return LicenseStatus.Invalid("Could not read the token the server returned");
        if (_publicKey is not null && !VerifySignature(res.token, _publicKey))
            return LicenseStatus.Invalid("Token signature is invalid — this server may not be genuine");

        Store(new StoredLicense(res.token, info, DateTime.UtcNow));
        return new LicenseStatus(true, "Signed in (" + info.PlanLabel + ")", info, false);
    }

    /// <summary>
    /// Create a Quarinix account, then sign it in (which binds its licence to this machine). If the
    /// sign-in does not yield a licence, the status tells the user what to do next rather than
    /// failing silently.
    /// </summary>
    public async Task<LicenseStatus> RegisterAsync(string username, string password, string email, CancellationToken ct = default)
    {
        ServerResponse? res;
        try
        {
            var r = await _http.PostAsJsonAsync(_serverUrl + "/api/account/register",
                new RegisterRequest(username.Trim(), password, string.IsNullOrWhiteSpace(email) ? null : email.Trim()), ct);
            res = await r.Content.ReadFromJsonAsync<ServerResponse>(cancellationToken: ct);
        }
        catch (Exception ex) { return LicenseStatus.Invalid("Cannot reach the server: " + ex.Message); }

        if (res is null || !res.ok)
            return LicenseStatus.Invalid(res?.error ?? "Registration failed");

        // The account is created — sign it in straight away.
        var signedIn = await LoginAsync(username, password, ct);
        if (signedIn.Valid) return signedIn;
        return new LicenseStatus(false, "Account created. Next: attach a key to it on the website, then sign in here.", null, false);
    }

    // =====================================================================
    // Account session (sign in once, then bind keys without retyping the password)
    // =====================================================================

    public static StoredAccount? LoadAccount()
    {
        try
        {
            if (!File.Exists(AppPaths.AccountFile)) return null;
            return JsonSerializer.Deserialize<StoredAccount>(File.ReadAllText(AppPaths.AccountFile), J);
        }
        catch { return null; }
    }

    private static void StoreAccount(StoredAccount a)
    {
        try { File.WriteAllText(AppPaths.AccountFile, JsonSerializer.Serialize(a, J)); } catch { }
    }

    public static void ClearAccount()
    {
        try { if (File.Exists(AppPaths.AccountFile)) File.Delete(AppPaths.AccountFile); } catch { }
    }

    private static System.Collections.Generic.IReadOnlyList<AccountKey> KeysOf(AccountResponse res)
        => (res.licenses ?? Array.Empty<AccountLicenseDto>())
            .Select(l => new AccountKey(l.key, l.planLabel, l.status, l.lifetime, l.daysLeft, l.devices, l.maxDevices))
            .ToList();

    private async Task<AccountResponse?> PostAccountAsync(string path, object body, CancellationToken ct)
    {
        var r = await _http.PostAsJsonAsync(_serverUrl + path, body, ct);
        return await r.Content.ReadFromJsonAsync<AccountResponse>(cancellationToken: ct);
    }

    /// <summary>
    /// Sign in to a Quarinix account ONLY — no licence, machine or device is bound. The session token
    /// is stored locally so the user can then attach a key with one click, or redeem/activate one
    /// without retyping the password.
    /// </summary>
    public async Task<AccountStatus> SignInAsync(string username, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return AccountStatus.Fail("Enter both a username and a password");

        AccountResponse? res;
        try { res = await PostAccountAsync("/api/app/signin", new { username = username.Trim(), password }, ct); }
        catch (Exception ex) { return AccountStatus.Fail("Cannot reach the server: " + ex.Message); }

        if (res is null || !res.ok || string.IsNullOrEmpty(res.token) || res.user is null)
            return AccountStatus.Fail(res?.error ?? "Sign-in failed");

        StoreAccount(new StoredAccount(res.user.username, res.user.email, res.token, DateTime.UtcNow));
        return new AccountStatus(true, "Signed in as " + res.user.username,
            res.user.username, res.user.email, res.hasKey, KeysOf(res));
    }

    /// <summary>Refresh the signed-in account (latest keys). Returns a signed-out status if the session is gone.</summary>
    public async Task<AccountStatus> AccountAsync(CancellationToken ct = default)
    {
        var stored = LoadAccount();
        if (stored is null) return AccountStatus.Fail("Not signed in");

        AccountResponse? res;
        try { res = await PostAccountAsync("/api/app/account", new { token = stored.Token }, ct); }
        catch (Exception ex)
        {
            // Offline: fall back to what we have locally.
            return new AccountStatus(true, "Offline — " + ex.Message, stored.Username, stored.Email, false, null);
        }

        if (res is null || !res.ok || res.user is null)
        {
            ClearAccount();
            return AccountStatus.Fail(res?.error ?? "Signed out — please sign in again");
        }

        StoreAccount(stored with { Username = res.user.username, Email = res.user.email });
        return new AccountStatus(true, "", res.user.username, res.user.email, res.hasKey, KeysOf(res));
    }

    /// <summary>Sign out locally and ask the server to revoke the session.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        var stored = LoadAccount();
        ClearAccount();
        Clear(); // drop the licensed token too
        if (stored is null) return;
        try { await PostAccountAsync("/api/app/signout", new { token = stored.Token }, ct); } catch { }
    }

    /// <summary>Shared handling for the two "bind this machine" calls (assign chosen licence / redeem key).</summary>
    private LicenseStatus AcceptToken(AccountResponse? res, string verb)
    {
        if (res is null || !res.ok || string.IsNullOrEmpty(res.token))
            return LicenseStatus.Invalid(res?.error ?? "The server rejected this key");

        var info = ReadPayload(res.token);
        if (info is null) return LicenseStatus.Invalid("Could not read the token the server returned");
        if (_publicKey is not null && !VerifySignature(res.token, _publicKey))
            return LicenseStatus.Invalid("Token signature is invalid — this server may not be genuine");

        Store(new StoredLicense(res.token, info, DateTime.UtcNow));
        return new LicenseStatus(true, verb + " (" + info.PlanLabel + ")", info, false);
    }

    /// <summary>
    /// Bind THIS machine to the signed-in account's licence. No password needed — the session
    /// token is the credential. Requires an existing account session (see <see cref="SignInAsync"/>).
    /// </summary>
    public async Task<LicenseStatus> UseAccountKeyAsync(CancellationToken ct = default)
    {
        var stored = LoadAccount();
        if (stored is null) return LicenseStatus.Invalid("Sign in first");

        try
        {
            var res = await PostAccountAsync("/api/app/use",
                new { token = stored.Token, hwid = Hwid.Get(), app = AppVersion }, ct);
            return AcceptToken(res, "Activated");
        }
        catch (Exception ex) { return LicenseStatus.Invalid("Cannot reach the server: " + ex.Message); }
    }

    /// <summary>
    /// Attach a redeemable key to the signed-in account and activate it on this machine.
    /// Requires an account session.
    /// </summary>
    public async Task<LicenseStatus> RedeemKeyAsync(string key, CancellationToken ct = default)
    {
        var stored = LoadAccount();
        if (stored is null) return LicenseStatus.Invalid("Sign in first");

        key = NormalizeKey(key);
        if (key.Length < 8) return LicenseStatus.Invalid("Invalid key format");

        try
        {
            var res = await PostAccountAsync("/api/app/redeem",
                new { token = stored.Token, key, hwid = Hwid.Get(), app = AppVersion }, ct);
            return AcceptToken(res, "Activated");
        }
        catch (Exception ex) { return LicenseStatus.Invalid("Cannot reach the server: " + ex.Message); }
    }

    /// <summary>
    /// Resolve the state to show on startup / settings. Verifies the stored token's signature,
    /// expiry and HWID locally, and once a day re-checks with the server (refreshing the token so
    /// remaining days stay accurate). If the server can't be reached, keeps working until
    /// <see cref="OfflineGrace"/> has passed since the last successful server check.
    /// </summary>
    public async Task<LicenseStatus> StatusAsync(CancellationToken ct = default)
    {
        var stored = LoadStored();
        if (stored is null) return LicenseStatus.Invalid("No licence on this machine");
        if (!string.Equals(stored.Info.Hwid, Hwid.Get(), StringComparison.OrdinalIgnoreCase))
            return LicenseStatus.Invalid("This licence is bound to a different machine — ask an admin to reset its devices");
        if (_publicKey is not null && !VerifySignature(stored.Token, _publicKey))
            return LicenseStatus.Invalid("The stored token was modified — please sign in again");
        if (stored.Info.Expired)
            return LicenseStatus.Invalid($"Licence expired ({stored.Info.ExpiresAt:d})");

        var age = DateTime.UtcNow - stored.LastServerCheckUtc;
        if (age < TimeSpan.FromDays(1))
            return new LicenseStatus(true, Describe(stored.Info), stored.Info, false);

        var refreshed = await RefreshAsync(stored, ct);
        if (refreshed is not null) return refreshed;

        // Couldn't reach the server.
        return age <= OfflineGrace
            ? new LicenseStatus(true, Describe(stored.Info) + " · offline mode", stored.Info, true)
            : LicenseStatus.Invalid("Offline for more than 3 days — reconnect and reopen Quarinix");
    }

    /// <summary>
    /// Re-checks the stored token with the server. Null when the server can't be reached, in which
    /// case <see cref="StatusAsync"/> falls back to the offline grace period.
    /// </summary>
    private async Task<LicenseStatus?> RefreshAsync(StoredLicense stored, CancellationToken ct)
    {
        try
        {
            var r = await _http.PostAsJsonAsync(_serverUrl + "/api/verify",
                new { token = stored.Token, hwid = Hwid.Get(), app = AppVersion }, ct);
            var res = await r.Content.ReadFromJsonAsync<ServerResponse>(cancellationToken: ct);
            if (res is null) return null;

            if (!res.ok)
            {
                Clear();
                return LicenseStatus.Invalid(res.error ?? "Licence revoked by an admin");
            }

            var newToken = string.IsNullOrEmpty(res.token) ? stored.Token : res.token!;
            if (_publicKey is not null && !VerifySignature(newToken, _publicKey))
                return LicenseStatus.Invalid("Token signature is invalid — this server may not be genuine");
            var info = ReadPayload(newToken) ?? stored.Info;
            Store(new StoredLicense(newToken, info, DateTime.UtcNow));
            return new LicenseStatus(true, Describe(info), info, false);
        }
        catch { return null; }
    }

    private static string Describe(LicenseInfo i)
        => i.Lifetime ? "Lifetime licence" : $"{i.DaysLeft} day(s) left (expires {i.ExpiresAt:d})";

    // =====================================================================
    // Token handling
    // =====================================================================

    /// <summary>Decodes the payload WITHOUT verifying the signature — verify before trusting it.</summary>
    public static LicenseInfo? ReadPayload(string token)
    {
        try
        {
            var i = token.IndexOf('.');
            if (i <= 0) return null;
            var json = Encoding.UTF8.GetString(FromBase64Url(token[..i]));
            return JsonSerializer.Deserialize<LicenseInfo>(json, J);
        }
        catch { return null; }
    }

    /// <summary>Checks the token's ECDSA-P256/SHA-256 signature against the server's public key (SPKI, base64).</summary>
    public static bool VerifySignature(string token, string publicKeySpkiBase64)
    {
        try
        {
            var i = token.IndexOf('.');
            if (i <= 0) return false;
            var payloadBytes = Encoding.UTF8.GetBytes(token[..i]);
            var sig = FromBase64Url(token[(i + 1)..]);
            // A P-256 SubjectPublicKeyInfo ends with the uncompressed point: 04, then X and Y of 32 bytes each.
            var spki = Convert.FromBase64String(publicKeySpkiBase64);
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = spki.Skip(spki.Length - 64).Take(32).ToArray(), Y = spki.Skip(spki.Length - 32).ToArray() } });
            return ecdsa.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    private static byte[] FromBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        return Convert.FromBase64String(b64);
    }

    public static string NormalizeKey(string key)
        => new string((key ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()).ToUpperInvariant();

    public static string AppVersion => typeof(LicenseClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private sealed record ActivateRequest(string key, string hwid, string app);
    private sealed record ServerResponse(bool ok, string? token, string? error, string? message);
    private sealed record LoginRequest(string username, string password, string hwid, string app);
    private sealed record RegisterRequest(string username, string password, string? email);
    private sealed record AccountUser(string username, string? email, string? role);
    private sealed record AccountLicenseDto(string key, string? planLabel, string? status, bool lifetime,
                                       int? daysLeft, int devices, int maxDevices);
    private sealed record AccountResponse(bool ok, string? error, string? token, AccountUser? user,
                                     AccountLicenseDto[]? licenses, bool hasKey);

    /// <summary>How long the app keeps working without ever reaching the server.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(3);
}
