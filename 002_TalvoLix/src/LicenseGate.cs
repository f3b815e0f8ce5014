/*
 * Gates tool access on a license entitlement that a remote RPC decides, and caches the yes/no
 * answer in static fields shared under one lock. Verify returns the cached answer and, once per
 * recheck interval, starts VerifyNow on a background task. VerifyNow reads the stored session,
 * checks its access token, refreshes the token once if it was rejected, and records the outcome
 * through Cache. Sessions are stored DPAPI-encrypted for the current Windows user, and a plain
 * JSON session file left by older runs is migrated when it is read. Network failures and 5xx
 * responses count as "unreachable", not "invalid", so the offline grace can still apply.
 */
using System.IO;
using System.Net.Http.Json;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace TalvoLix;

/// <summary>
/// Controls access to the tools: every button reads `Verify()` (an entitlement held
/// locally, revalidated in the background).
/// A 7-day offline grace is only granted after a SUCCESSFUL verification while online.
/// </summary>
internal static class LicenseGate
{
    /// <summary>
    /// Holds the encrypted session, the legacy JSON session and, through RememberPath, the
    /// remembered email.
    /// </summary>
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrateRix");
    private static readonly string TokenPath = Path.Combine(Folder, "supabase-session.dat");
    /// <summary>
    /// Only read so it can be migrated into TokenPath and then deleted.
    /// </summary>
    private static readonly string LegacyTokenPath = Path.Combine(Folder, "supabase-session.json");

    private const string SupabaseUrl = "https://licensing-backend.example";
    private const string SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY";

    /// <summary>
    /// Every request uses the synchronous Send, so each call can block its thread for up to 8
    /// seconds; a timeout surfaces as TaskCanceledException and maps to "unreachable".
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
    private static readonly object Sync = new();
    private static bool valid;
    /// <summary>
    /// MinValue marks "not yet checked in this process", and Verify uses it to detect its first
    /// call; Cache overwrites it with the time of each result.
    /// </summary>
    private static DateTime checkedAt = DateTime.MinValue;
    /// <summary>
    /// True while a background revalidation is in flight, so at most one runs at a time.
    /// </summary>
    private static bool refreshRunning;
    /// <summary>
    /// Must match between Protect and Unprotect: if it changes, existing session files fail to
    /// decrypt, ReadState logs and returns null, and the user has to sign in again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrateRix license session v2");

    internal enum SignInOutcome { Success, WrongPassword, NoLicense, Offline }
    /// <summary>
    /// Unreachable is kept apart from Invalid because only Unreachable may fall back to the offline
    /// grace.
    /// </summary>
    private enum CheckResult { Valid, Invalid, Unreachable }

    /// <summary>
    /// The only call site for every tool: returns the cached result and revalidates it
    /// in the background every 10 minutes.
    /// </summary>
    public static bool Verify()
    {
        bool callerShouldRefresh = false;
        lock (Sync)
        {
            if (checkedAt == DateTime.MinValue)
            {
                // Restores a previous session without a network call on the caller's thread
                // (Verify() is also called on the Revit UI thread); the online validation then
                // starts in the background.
                var stored = ReadState();
                // A session restores only if its last online verification is at most 7 days old
                // and at most 5 minutes in the future: verified 3 days ago restores, verified 8
                // days ago does not, and then checkedAt stays MinValue and the call falls through
                // to a synchronous VerifyNow.
                if (stored?.LastVerifiedUtc is { } previous
                    && DateTime.UtcNow - previous <= OfflineGrace
                    && previous <= DateTime.UtcNow.AddMinutes(5))
                {
                    valid = true;                 // that session, still unconfirmed online
                    // Backdating by one interval makes the session count as already due, and
                    // refreshRunning stops later callers from starting a second check while this
                    // one runs.
                    checkedAt = DateTime.UtcNow - RecheckInterval; // the 10 minutes are up NOW:
                    refreshRunning = true;         // the validation starts immediately, with the
                    callerShouldRefresh = true;    // app already open, without blocking the caller.
                }
            }
            else
            {
                // Example: last result cached 12 minutes ago with no check running starts a
                // refresh; at 4 minutes, or with one already running, the cached value is returned
                // as is.
                if (DateTime.UtcNow - checkedAt >= RecheckInterval && !refreshRunning)
                {
                    refreshRunning = true;
                    callerShouldRefresh = true;
                }

                if (!callerShouldRefresh)
                    return valid;
            }
        }

        if (callerShouldRefresh)
        {
            // Fire-and-forget: the task updates valid through Cache, so the value returned below
            // is usually the one from before this refresh.
            _ = Task.Run(() =>
            {
                try { VerifyNow(); }
                catch (Exception ex) { ErrorLog.Write(ex, "License background check"); }
                finally
                {
                    // Cleared in finally so that an exception in VerifyNow cannot leave refreshes
                    // blocked for the rest of the process.
                    lock (Sync)
                    {
                        refreshRunning = false;
                    }
                }
            });

            lock (Sync)
            {
                return valid;
            }
        }

        // Reached only on the first call when no recent session could be restored, so this network
        // check runs on the caller's thread.
        return VerifyNow();
    }

    /// <summary>
    /// Does its network work outside the lock; only Cache takes Sync, so concurrent calls may each
    /// reach the server.
    /// </summary>
    public static bool VerifyNow()
    {
        var state = ReadState();
        if (state is null)
            return Cache(false);

        var result = Check(state.AccessToken);
        // Refreshes only after a rejection; when the server is unreachable, a refresh would fail
        // the same way.
        if (result == CheckResult.Invalid && !string.IsNullOrWhiteSpace(state.RefreshToken))
        {
            var refreshed = Refresh(state.RefreshToken, out var unreachable);
            if (refreshed is not null)
            {
                // The new tokens are persisted only if the recheck is Valid (SaveState below), so
                // a refresh that still yields Invalid leaves the old stored tokens on disk.
                state = state with { AccessToken = refreshed.AccessToken, RefreshToken = refreshed.RefreshToken };
                result = Check(state.AccessToken);
            }
            else if (unreachable)
            {
                // A rejected refresh keeps Invalid, while a refresh that failed on the network
                // becomes Unreachable so the grace can apply.
                result = CheckResult.Unreachable;
            }
        }

        switch (result)
        {
            case CheckResult.Valid:
                // Stamping LastVerifiedUtc restarts the 7-day offline grace from now.
                SaveState(state with { LastVerifiedUtc = DateTime.UtcNow });
                return Cache(true);
            // Example: server unreachable and last verified 6 days ago gives true, 8 days ago
            // gives false; an Invalid result never gets the grace.
            case CheckResult.Unreachable when state.LastVerifiedUtc is { } last
                && DateTime.UtcNow - last <= OfflineGrace
                && last <= DateTime.UtcNow.AddMinutes(5): // TOLERANCE: a clock set ~5 min behind is tolerated.
                return Cache(true);                       // This blocks setting the clock TOWARDS THE
                                                          // PAST to "prolong" the grace: the last verification
                                                          // would then lie in the future.
            default:
                return Cache(false);
        }
    }

    public static TimeSpan? OfflineTimeRemaining()
    {
        // Null without a session or without LastVerifiedUtc, which is the case for a freshly
        // migrated legacy session.
        if (ReadState()?.LastVerifiedUtc is not { } last)
            return null;
        // Goes negative once expired: verified 9 days ago gives minus 2 days.
        return OfflineGrace - (DateTime.UtcNow - last);
    }

    public static bool Login(IWin32Window owner) =>
        LoginWindow.Show(owner.Handle, RememberedEmail());

    internal static SignInOutcome TrySignIn(string email, string password, bool remember)
    {
        // Password grant; the sign-in outcome is derived from how this call and the following
        // license check fail.
        var session = SendSession(
            "/auth/v1/token?grant_type=password",
            new { email, password },
            out var unreachable);

        if (session is null)
            return unreachable ? SignInOutcome.Offline : SignInOutcome.WrongPassword;

        var result = Check(session.AccessToken);
        if (result == CheckResult.Unreachable)
            return SignInOutcome.Offline;
        // Correct credentials without a valid license save nothing, so no session is left on disk
        // for that account.
        if (result != CheckResult.Valid)
            return SignInOutcome.NoLicense;

        SaveState(new StoredSession(session.AccessToken, session.RefreshToken, DateTime.UtcNow));
        if (remember) SaveRememberedEmail(email); else ClearRememberedEmail();
        Cache(true);
        return SignInOutcome.Success;
    }

    /// <summary>
    /// Returns true for every status below 500, including 4xx, and false on 5xx or any exception.
    /// </summary>
    internal static bool SendPasswordReset(string email)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/auth/v1/recover");
            request.Content = JsonContent.Create(new { email });
            request.Headers.Add("apikey", SupabaseAnonKey);

            using var response = Client.Send(request);
            return (int)response.StatusCode < 500;
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "Password reset");
            return false;
        }
    }

    /// <summary>
    /// Deletion errors are swallowed and the remembered email is kept; the cached result drops to
    /// false.
    /// </summary>
    public static void Logout()
    {
        try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { }
        try { if (File.Exists(LegacyTokenPath)) File.Delete(LegacyTokenPath); } catch { }
        Cache(false);
    }

    // Email remembered across sessions (only the email, never the password).
    private static string RememberPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrateRix", "remembered-email.txt");
    /// <summary>
    /// Returns an empty string when no file exists or it cannot be read.
    /// </summary>
    private static string RememberedEmail() { try { return File.Exists(RememberPath) ? File.ReadAllText(RememberPath).Trim() : ""; } catch { return ""; } }
    private static void SaveRememberedEmail(string email) { try { Directory.CreateDirectory(Path.GetDirectoryName(RememberPath)!); File.WriteAllText(RememberPath, email); } catch { } }
    private static void ClearRememberedEmail() { try { if (File.Exists(RememberPath)) File.Delete(RememberPath); } catch { } }

    public static LicenseInfo GetLicenseInfo()
    {
        // Runs first so that any refreshed tokens are saved and then picked up by the ReadState
        // that follows.
        try { VerifyNow(); } catch (Exception ex) { ErrorLog.Write(ex, "Manage License refresh"); }
        var state = ReadState();
        if (state is null)
            return new LicenseInfo("Not logged in", "Not available", "Not available", "Not available",
                "Not available", "Not available", "Offline", false);

        var email = Claim(state.AccessToken, "email") ?? "Unknown";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/check_license");
            request.Content = JsonContent.Create(new { });
            request.Headers.Add("apikey", SupabaseAnonKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", state.AccessToken);
            // Same RPC as Check, but the body is read for display fields rather than only for
            // "valid".
            var response = Client.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                return new LicenseInfo(email, email, "Not provided", "Not provided", "Not provided",
                    "License check failed", "Online [No]", true);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A JSON boolean prints as "True", hence the case-insensitive comparison further down.
            var validText = root.TryGetProperty("valid", out var valid) ? valid.ToString() : "unknown";
            // Tries the snake_case key, then the camelCase key.
            var expiresAt = root.TryGetProperty("expires_at", out var expires) ? expires.ToString()
                : root.TryGetProperty("expiresAt", out var exp) ? exp.ToString() : "not provided";
            var productKey = Field(root, "product_key", "productKey", "product") ?? "Not provided";
            var licenseKey = Field(root, "license_key", "licenseKey", "key") ?? "Not provided";
            var orderDate = Field(root, "ordered_at", "purchase_date", "purchaseDate") ?? "Not provided";
            var displayName = Claim(state.AccessToken, "user_name")
                ?? Claim(state.AccessToken, "name")
                ?? email;

            var isValid = string.Equals(validText, "true", StringComparison.OrdinalIgnoreCase);
            return new LicenseInfo(displayName, email, productKey, licenseKey, orderDate, expiresAt,
                $"Online [{(isValid ? "Yes" : "No")}]", true);
        }
        catch
        {
            // Any failure, whether network or parsing, shows the token's email with the remaining
            // fields marked offline.
            return new LicenseInfo(email, email, "Not available", "Not available", "Not available",
                "Not available", "Offline", false);
        }
    }

    public static string LicenseStatus()
    {
        var info = GetLicenseInfo();
        return $"User: {info.User}\nE-Mail: {info.Email}\nProduct Key: {info.ProductKey}\nLicense Key: {info.LicenseKey}\nOrder date: {info.OrderDate}\nExpires: {info.Expires}\nStatus: {info.Status}\nOnline: {(info.IsOnline ? "Yes" : "No (offline)")}";
    }

    /// <summary>
    /// Returns the first listed property whose text is not blank: with product_key empty and
    /// productKey "A1", the result is "A1"; a JSON null prints as empty and is skipped.
    /// </summary>
    private static string? Field(JsonElement root, params string[] names)
        => names.Select(n => root.TryGetProperty(n, out var v) ? v.ToString() : null)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Reads a claim from the access token's payload (JWT, base64url-encoded payload).
    /// </summary>
    private static string? Claim(string token, string name)
    {
        try
        {
            // The payload is the second of the dot-separated JWT segments.
            var parts = token.Split('.');
            if (parts.Length < 2)
                return null;
            // Converts base64url to standard base64 and pads it to a multiple of 4: a 10-character
            // payload gets two '='.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            while (payload.Length % 4 != 0) payload += "=";
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.TryGetProperty(name, out var value) ? value.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static Session? Refresh(string refreshToken, out bool unreachable)
    {
        var body = new { refresh_token = refreshToken };
        return SendSession("/auth/v1/token?grant_type=refresh_token", body, out unreachable);
    }

    private static Session? SendSession(string path, object body, out bool unreachable)
    {
        // Stays false for 4xx rejections, so callers can tell "rejected" from "offline".
        unreachable = false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + path)
            {
                Content = JsonContent.Create(body)
            };
            request.Headers.Add("apikey", SupabaseAnonKey);
            using var response = Client.Send(request);
            if ((int)response.StatusCode >= 500)
            {
                unreachable = true;
                return null;
            }
            if (!response.IsSuccessStatusCode)
                return null;
            // Session binds the snake_case keys access_token and refresh_token.
            return response.Content.ReadFromJsonAsync<Session>().GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            unreachable = true;
            return null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "License sign-in");
            return null;
        }
    }

    /// <summary>
    /// VERIFICATION ON THE SERVER (RPC check_license): the decision lives in the DATABASE,
    /// not in this DLL.
    /// </summary>
    private static CheckResult Check(string accessToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/check_license")
            {
                Content = JsonContent.Create(new { })
            };
            request.Headers.Add("apikey", SupabaseAnonKey);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            using var response = Client.Send(request);
            // 5xx counts as a server-side outage, while other non-success codes, such as an
            // expired token, count as Invalid.
            if ((int)response.StatusCode >= 500) return CheckResult.Unreachable;
            if (!response.IsSuccessStatusCode) return CheckResult.Invalid;

            using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // Only a JSON boolean true is accepted; a missing property or a string "true" gives
            // Invalid.
            return doc.RootElement.TryGetProperty("valid", out var valid) && valid.ValueKind == JsonValueKind.True
                ? CheckResult.Valid
                : CheckResult.Invalid;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return CheckResult.Unreachable;
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "License check");
            // Unlike SendSession, unexpected errors here map to Unreachable, so the offline grace
            // still applies.
            return CheckResult.Unreachable;
        }
    }

    private static StoredSession? ReadState()
    {
        try
        {
            // A legacy plain JSON session newer than the encrypted file takes priority:
            // it is migrated into the encrypted file and then deleted.
            var hasLegacy = File.Exists(LegacyTokenPath)
                && (!File.Exists(TokenPath)
                    || File.GetLastWriteTimeUtc(LegacyTokenPath) > File.GetLastWriteTimeUtc(TokenPath));
            if (File.Exists(TokenPath) && !hasLegacy)
            {
                var encrypted = File.ReadAllBytes(TokenPath);
                // CurrentUser scope means only the same Windows user account can decrypt the file.
                var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<StoredSession>(decrypted);
            }

            if (hasLegacy)
            {
                var session = JsonSerializer.Deserialize<Session>(File.ReadAllText(LegacyTokenPath));
                if (session is null) return null;
                // No verification time is carried over, so the offline grace starts only after the
                // next successful online check.
                var migrated = new StoredSession(session.AccessToken, session.RefreshToken, null);
                SaveState(migrated);
                try { File.Delete(LegacyTokenPath); } catch { }
                return migrated;
            }
        }
        catch (Exception ex) { ErrorLog.Write(ex, "Read license session"); }
        return null;
    }

    /// <summary>
    /// Exceptions are not caught here and propagate to the caller.
    /// </summary>
    private static void SaveState(StoredSession state)
    {
        Directory.CreateDirectory(Folder);
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, encrypted);
    }

    /// <summary>
    /// Stamps checkedAt together with valid under the lock, which restarts the 10-minute recheck
    /// window.
    /// </summary>
    private static bool Cache(bool value)
    {
        lock (Sync)
        {
            valid = value;
            checkedAt = DateTime.UtcNow;
        }
        return value;
    }

    private sealed record StoredSession(string AccessToken, string? RefreshToken, DateTime? LastVerifiedUtc);
    private sealed record Session(string access_token, string refresh_token)
    {
        public string AccessToken => access_token;
        public string RefreshToken => refresh_token;
    }
}
