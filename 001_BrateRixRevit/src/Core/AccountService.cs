using System;
using System.Collections.Generic;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Cloud account state for the Revit Extension: the signed-in session and the cached
    /// license check. One shared, refresh-on-demand session the Revit commands all use.
    /// Thread-safe: Revit calls the data service from external-event contexts.
    /// </summary>
    public static class AccountService
    {
        /// <summary>How long a successful license check stays trusted before re-checking. A revoked
        /// seat stops the extension within this window; raise it for fewer round-trips,
        /// lower it for faster revoke.</summary>
        public static TimeSpan LicenseCacheTime = TimeSpan.FromMinutes(10);

        /// <summary>Refresh comfortably before expiry so a command never goes out with a
        /// token that is about to die mid-flight.</summary>
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

        /// <summary>
        /// One lock guards the session, the license verdict and the config together, so a reload or
        /// sign-out never leaves a session paired with another project's license.
        /// </summary>
        private static readonly object Gate = new object();

        private static SupabaseSession _session;
        private static LicenseStatus _license;
        private static CloudConfig _config;

        /// <summary>Connection config (scaffold → boq-settings.json → env vars), loaded on first
        /// use and cached until <see cref="ReloadConfig"/>.</summary>
        public static CloudConfig Config
        {
            get
            {
                // Lazy load under the lock, so two threads on first use build the config only
                // once.
                lock (Gate) { return _config ?? (_config = CloudConfig.Load(BoqSettings.Load())); }
            }
        }

        /// <summary>Re-read the connection config and drop everything derived from the old one
        /// (the session belongs to that Supabase project; the license is its answer).</summary>
        public static void ReloadConfig()
        {
            lock (Gate)
            {
                CloudConfig fresh = CloudConfig.Load(BoqSettings.Load());
                // A URL that differs only in letter case counts as the same project, and the
                // session survives the reload.
                if (_config != null
                    && !string.Equals(_config.SupabaseUrl, fresh.SupabaseUrl,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // A different project: the stored session is not for it.
                    _session = null;
                    _license = null;
                }
                // The new config is set even when the URL is unchanged, so a changed anon key
                // still takes effect.
                _config = fresh;
            }
        }

        /// <summary>Email of the signed-in account (live session first, else the persisted one),
        /// or <c>null</c> when nobody is signed in.</summary>
        public static string SignedInEmail
        {
            get
            {
                lock (Gate)
                {
                    // With no live session this falls back to the persisted file, so an email
                    // shows after a Revit restart before any token refresh.
                    return _session?.Email ?? SavedSessionForThisCloud()?.Email;
                }
            }
        }

        /// <summary>True when a session is held in memory or can still be silently restored (the
        /// persisted refresh_token survives a Revit restart). Expired tokens are refreshed on
        /// demand, so a lapsed access token does not count as signed out.</summary>
        public static bool HasSession
        {
            get
            {
                lock (Gate)
                {
                    return _session != null || SavedSessionForThisCloud() != null;
                }
            }
        }

        /// <summary>Email + password sign-in. Throws with the Supabase message on failure.</summary>
        public static void SignIn(string email, string password)
        {
            CloudConfig config = Config;
            var auth = new SupabaseAuthClient(config);
            // The network call runs outside the lock so a slow sign-in does not block other
            // threads reading state.
            SupabaseSession session = auth.SignInWithPassword(email, password);
            lock (Gate)
            {
                _session = session;
                _license = null; // a different account brings a different license answer
                // The save happens under the lock, so a concurrent refresh cannot write an older
                // session over this one.
                SessionStore.Save(config.SupabaseUrl, session);
            }
        }

        /// <summary>Sign out: best-effort server revoke for this client, drop the stored
        /// refresh_token, and forget the license verdict.</summary>
        public static void SignOut()
        {
            SupabaseSession old;
            lock (Gate)
            {
                // Take the session under the lock, but revoke it after the lock is released so the
                // HTTP call blocks nobody.
                old = _session;
                _session = null;
                _license = null;
                SessionStore.Clear();
            }
            // The server revoke is skipped when the access token has already expired, because it
            // would be refused anyway.
            if (old != null && old.IsFresh(TimeSpan.Zero))
                new SupabaseAuthClient(Config).SignOut(old.AccessToken);
        }

        /// <summary>
        /// A usable access token: the in-memory one if still fresh, else a refresh (of the live
        /// session or of the persisted one). Throws <see cref="SignInRequiredException"/> when
        /// there is nothing to sign in with — the caller's cue to show the sign-in form.
        /// </summary>
        public static string AccessToken()
        {
            lock (Gate)
            {
                // A token with less than RefreshMargin left counts as stale. With 45 s remaining,
                // it is refreshed now.
                if (_session != null && _session.IsFresh(RefreshMargin))
                    return _session.AccessToken;

                // The live session's refresh token is preferred, and the persisted one is used
                // only when nothing is in memory.
                string refresh = _session?.RefreshToken ?? SavedSessionForThisCloud()?.RefreshToken;
                if (string.IsNullOrEmpty(refresh))
                    throw new SignInRequiredException("กรุณาเข้าสู่ระบบด้วยบัญชี BrateRix-th");

                // The refresh happens while holding the lock, so concurrent callers wait and then
                // reuse the single new token instead of each spending the refresh token.
                try
                {
                    CloudConfig config = Config;
                    _session = new SupabaseAuthClient(config).Refresh(refresh);
                    SessionStore.Save(config.SupabaseUrl, _session);
                }
                catch (SignInRequiredException)
                {
                    // Refresh token revoked/expired: the stored session is dead — drop it so the
                    // next HasSession is honest and the sign-in form gets shown.
                    _session = null;
                    // The license verdict belonged to the dead session, so it is dropped too.
                    _license = null;
                    SessionStore.Clear();
                    throw;
                }
                return _session.AccessToken;
            }
        }

        /// <summary>
        /// Check this account's Revit license (one round-trip to
        /// <c>check_license_v2('REVIT_EXT')</c>).
        ///
        /// A valid answer is cached for <see cref="LicenseCacheTime"/>; an unlicensed
        /// answer is never cached, so a renewed seat is picked up on the next check.
        /// <paramref name="force"/> forces a fresh round-trip.
        ///
        /// Transport failures throw <see cref="CloudException"/>; a server "not licensed"
        /// answer is returned as <c>Valid == false</c>.
        /// </summary>
        public static LicenseStatus CheckLicense(bool force = false)
        {
            lock (Gate)
            {
                // Only a valid verdict is served from cache. An invalid or stale verdict falls
                // through to a new round-trip.
                if (!force && _license != null && _license.Valid
                    && DateTime.UtcNow - _license.CheckedAtUtc < LicenseCacheTime)
                {
                    return _license;
                }
            }

            // Fetch the token before the RPC so a lapsed session surfaces as
            // SignInRequired rather than as a bogus "no license".
            CloudConfig config = Config;
            // Called outside the lock because AccessToken takes the lock itself and may do network
            // I/O.
            string accessToken = AccessToken();
            string body = MiniJson.Serialize(new Dictionary<string, object>
            {
                { "p_product_code", "REVIT_EXT" },
            });
            CloudHttp.Result result = CloudHttp.Send(System.Net.Http.HttpMethod.Post,
                config.SupabaseUrl + "/rest/v1/rpc/check_license_v2",
                CloudBoqClient.RestHeaders(config, accessToken), body, TimeSpan.FromSeconds(15));
            // A license_required error also clears the cached verdict inside ToException before it
            // throws.
            if (!result.Ok)
                throw CloudBoqClient.ToException(result);

            // A non-object response body gives FromJson a null dictionary.
            var license = LicenseStatus.FromJson(
                MiniJson.Parse(result.Text) as IDictionary<string, object>);
            // Two concurrent checks may both round-trip, and the last answer to arrive wins.
            lock (Gate) { _license = license; }
            return license;
        }

        /// <summary>Drop the cached verdict so the next <see cref="CheckLicense"/> round-trips.
        /// Called when the server refuses a request for lack of a license.</summary>
        public static void InvalidateLicense()
        {
            lock (Gate)
            {
                _license = null;
            }
        }

        /// <summary>The persisted session, but only while it still targets the configured project —
        /// after the connection settings change, the old file must not resurrect that project.</summary>
        private static SessionStore.Saved SavedSessionForThisCloud()
        {
            // Reads the file on every call, so this is called under the lock and kept away from
            // hot paths.
            SessionStore.Saved saved = SessionStore.Load();
            if (saved == null) return null;
            // Uses the cached config when present and does not assign it. Config's getter would
            // take the lock again, which this avoids.
            CloudConfig config = _config ?? CloudConfig.Load(BoqSettings.Load());
            // Case-insensitive, matching the comparison in ReloadConfig.
            if (!string.Equals(saved.SupabaseUrl, config.SupabaseUrl,
                    StringComparison.OrdinalIgnoreCase))
                return null;
            return saved;
        }

        /// <summary>Test seam: set the config and reset the in-memory session/license cache.</summary>
        public static void ResetForTests(CloudConfig config)
        {
            lock (Gate)
            {
                // The config is replaced without loading the settings file, so tests never touch
                // the user profile.
                _config = config;
                _session = null;
                _license = null;
            }
        }
    }
}
