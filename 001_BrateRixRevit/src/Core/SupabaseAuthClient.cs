/*
 * Signs in with email and password and renews sessions against the GoTrue token endpoint, turning
 * responses into SupabaseSession objects. Both paths build a JSON body and go through
 * TokenRequest. TokenRequest checks the configuration, posts with the apikey header and a
 * 15-second timeout, and maps failures. A 400, 401 or 403 on a refresh becomes
 * SignInRequiredException; any other failure becomes a CloudException carrying a Thai message from
 * Friendly. SignOut is separate and ignores every error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Minimal Supabase GoTrue client covering only what the plugin needs.
    ///
    /// Deliberately does NOT offer sign-up or password reset.
    /// </summary>
    public sealed class SupabaseAuthClient
    {
        /// <summary>
        /// Used for every request this client sends, including sign-out.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        private readonly CloudConfig _config;

        public SupabaseAuthClient(CloudConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>Email + password.</summary>
        public SupabaseSession SignInWithPassword(string email, string password)
        {
            // Checked before any network call; a whitespace-only email is rejected, but a
            // whitespace password is sent as is.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                throw new CloudException("กรุณากรอกอีเมลและรหัสผ่าน", null, "validation");
            var body = MiniJson.Serialize(new Dictionary<string, object>
            {
                ["email"] = email.Trim().ToLowerInvariant(),
                ["password"] = password
            });
            return TokenRequest("password", body);
        }

        /// <summary>
        /// Renew the access token with the stored refresh token. Throws
        /// <see cref="SignInRequiredException"/> only when the refresh token is definitively no
        /// longer usable (revoked / expired) -- i.e. the user genuinely has to sign in again.
        /// </summary>
        public SupabaseSession Refresh(string refreshToken)
        {
            // An empty token is reported as needing sign-in without contacting the server.
            if (string.IsNullOrEmpty(refreshToken)) throw new SignInRequiredException("กรุณาเข้าสู่ระบบ");
            var body = MiniJson.Serialize(new Dictionary<string, object> { ["refresh_token"] = refreshToken });
            return TokenRequest("refresh_token", body);
        }

        /// <summary>Best-effort server-side sign-out. Local state is cleared by the caller regardless.</summary>
        public void SignOut(string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken)) return;
            // Asks the server to end only this session (scope=local); any exception, including a
            // timeout, is discarded.
            try { CloudHttp.Send(HttpMethod.Post, _config.SupabaseUrl + "/auth/v1/logout?scope=local", Headers(accessToken), null, Timeout); }
            catch { }
        }

        private SupabaseSession TokenRequest(string grantType, string body)
        {
            // Checked on every token request, so an unconfigured client fails with code
            // not_configured before any HTTP call.
            EnsureConfigured();
            var result = CloudHttp.Send(HttpMethod.Post, $"{_config.SupabaseUrl}/auth/v1/token?grant_type={grantType}",
                Headers(null), body, Timeout);
            if (!result.Ok)
            {
                CloudHttp.ErrorInfo(result, out var code, out var msg);
                // Only these statuses mean the refresh token itself is dead.
                // 5xx/timeout must NOT be mistaken for that, or every transient blip logs the
                // user out.
                if (grantType == "refresh_token"
                    && (result.Status == 400 || result.Status == 401 || result.Status == 403))
                    throw new SignInRequiredException(
                        "เซสชันหมดอายุ กรุณาเข้าสู่ระบบอีกครั้ง");
                // Password sign-in failures always land here, even on 400, 401 or 403, so a wrong
                // password shows Friendly's message instead of a sign-in prompt.
                throw new CloudException(Friendly(code, msg, result.Status), result.Status, code);
            }
            return ParseSession(result.Text);
        }

        /// <summary>
        /// Throws CloudException when the body is not a JSON object or lacks either token; user id
        /// and email are filled only when a user object is present.
        /// </summary>
        internal static SupabaseSession ParseSession(string json)
        {
            if (!(MiniJson.Parse(json) is IDictionary<string, object> root))
                throw new CloudException("ข้อมูลตอบกลับจากระบบบัญชีไม่ถูกต้อง");
            var session = new SupabaseSession
            {
                AccessToken = MiniJson.GetString(root, "access_token"),
                RefreshToken = MiniJson.GetString(root, "refresh_token")
            };
            var expiresAt = MiniJson.GetDecimal(root, "expires_at", 0);
            var expiresIn = MiniJson.GetDecimal(root, "expires_in", 3600);
            // Prefers the absolute expires_at in Unix seconds; otherwise the expiry is now plus
            // expires_in, which defaults to 3600. Example: expires_at 0 and expires_in 1800 give
            // an expiry 30 minutes after parsing.
            session.ExpiresAtUtc = expiresAt > 0
                ? DateTimeOffset.FromUnixTimeSeconds((long)expiresAt).UtcDateTime
                : DateTime.UtcNow.AddSeconds((double)expiresIn);
            if (root.TryGetValue("user", out var u) && u is IDictionary<string, object> user)
            {
                session.UserId = MiniJson.GetString(user, "id");
                session.Email = MiniJson.GetString(user, "email");
            }
            if (string.IsNullOrEmpty(session.AccessToken) || string.IsNullOrEmpty(session.RefreshToken))
                throw new CloudException("ข้อมูลตอบกลับจากระบบบัญชีไม่ครบ");
            return session;
        }

        private Dictionary<string, string> Headers(string accessToken)
        {
            // The apikey header is always sent; the bearer header is added only when a token is
            // passed, which token requests never do.
            var h = new Dictionary<string, string> { ["apikey"] = _config.SupabaseKey };
            if (!string.IsNullOrEmpty(accessToken)) h["Authorization"] = "Bearer " + accessToken;
            return h;
        }

        private void EnsureConfigured()
        {
            if (!_config.IsConfigured)
                throw new CloudException(
                    "ยังไม่ได้ตั้งค่า BrateRix-th Cloud (ไฟล์ cloud.json) — ติดตั้งโปรแกรมใหม่ หรือติดต่อผู้ดูแลระบบ",
                    null, "not_configured");
        }

        /// <summary>
        /// Known error codes map to fixed messages, and invalid_grant shares the wrong-credentials
        /// text. For unknown codes, status 429 is reported as rate limiting; anything else shows
        /// the status and the server's message.
        /// </summary>
        private static string Friendly(string code, string msg, int status)
        {
            switch (code)
            {
                case "invalid_credentials":
                case "invalid_grant":
                    return "อีเมลหรือรหัสผ่านไม่ถูกต้อง";
                case "email_not_confirmed":
                    return "ยังไม่ได้ยืนยันอีเมล — กรุณากดลิงก์ยืนยันในอีเมลที่ได้รับก่อน";
                case "over_request_rate_limit":
                case "over_email_send_rate_limit":
                    return "ลองเข้าสู่ระบบบ่อยเกินไป กรุณารอสักครู่แล้วลองใหม่";
                case "user_banned":
                    return "บัญชีนี้ถูกระงับการใช้งาน กรุณาติดต่อ BrateRix-th";
                default:
                    if (status == 429) return "ลองเข้าสู่ระบบบ่อยเกินไป กรุณารอสักครู่แล้วลองใหม่";
                    return $"เข้าสู่ระบบไม่สำเร็จ ({status.ToString(CultureInfo.InvariantCulture)}): {msg}";
            }
        }
    }
}
