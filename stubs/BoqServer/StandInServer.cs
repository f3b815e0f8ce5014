// Stand-in for the office BOQ server and the cloud's sign-in and data service (Supabase Auth + PostgREST), on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BoqServer
{
    /// <summary>
    /// One HTTP listener on 127.0.0.1 serving both back-ends the BOQ add-in reaches through its settings.
    /// Office: <c>/health</c> answers; every route behind <c>X-BOQ-License-Key</c> is refused (401 + <c>detail</c>).
    /// Cloud: any e-mail with a non-empty password signs in (tokens live until refresh, logout or expiry);
    /// <c>check_license_v2</c> always answers not valid; the data RPCs answer <c>license_required</c>.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private static readonly HashSet<string> KeyRoutes = new HashSet<string>
        { "/boq-template", "/boq-template/catalogs", "/price-items", "/price-items/sources", "/reports/por4" };
        private static readonly HashSet<string> DataRpcs = new HashSet<string>
        { "boq_template", "boq_catalogs", "boq_latest_prices", "boq_price_sources" };
        private const int TokenLifetimeSeconds = 3600;

        private sealed class Session { public string Email, UserId, Access, Refresh; public DateTime ExpiresAtUtc; }

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _gate = new object();
        private readonly Dictionary<string, Session> _byAccess = new Dictionary<string, Session>();
        private readonly Dictionary<string, Session> _byRefresh = new Dictionary<string, Session>();

        /// <summary>"http://127.0.0.1:port", no trailing '/': the office API URL and the cloud URL alike.</summary>
        public string BaseUrl { get; }

        /// <summary>Listen on <paramref name="port"/>, or on a free port when it is 0.</summary>
        public static StandInServer Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new StandInServer(port);
        }

        private StandInServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "BoqServer" }.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening) _listener.Close();
        }

        public void Dispose() { Stop(); }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; } // the listener was stopped
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            int status;
            object body;
            try
            {
                if (path == "/health")
                    (status, body) = (200, new Dictionary<string, object> { ["status"] = "ok" });
                else if (KeyRoutes.Contains(path))
                    (status, body) = (401, new Dictionary<string, object> { ["detail"] = string.IsNullOrEmpty(req.Headers["X-BOQ-License-Key"])
                        ? "Missing X-BOQ-License-Key" : "Invalid license key" });
                else if (!path.StartsWith("/auth/v1/") && !path.StartsWith("/rest/v1/"))
                    (status, body) = (404, new Dictionary<string, object> { ["detail"] = "Not Found" });
                else
                    (status, body) = path.StartsWith("/auth/v1/") ? Auth(path, req) : Rest(path, req);
            }
            catch (JsonException ex)
            {
                (status, body) = (400, AuthError("bad_json", ex.Message));
            }
            Write(ctx.Response, status, body);
        }

        /// <summary>GoTrue: password and refresh-token grants, logout.</summary>
        private (int, object) Auth(string path, HttpListenerRequest req)
        {
            string grant = req.QueryString["grant_type"];
            if (path == "/auth/v1/token" && grant == "password")
            {
                JsonElement b = ReadBody(req);
                string email = Str(b, "email"), password = Str(b, "password");
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                    return (400, AuthError("invalid_credentials", "Invalid login credentials"));
                return (200, Issue(email));
            }
            lock (_gate)
            {
                if (path == "/auth/v1/token" && grant == "refresh_token")
                {
                    string refresh = Str(ReadBody(req), "refresh_token");
                    if (refresh == null || !_byRefresh.TryGetValue(refresh, out Session old))
                        return (400, AuthError("refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found"));
                    // Here a refresh, like a logout, drops the old session, so its access token
                    // fails at once. In Supabase the access token is a JWT that stays valid until
                    // it expires; only the refresh token is revoked.
                    Drop(old);
                    return (200, Issue(old.Email));
                }
                if (path == "/auth/v1/logout")
                {
                    Session s = SessionOf(req);
                    if (s == null) return (401, AuthError("bad_jwt", "invalid JWT"));
                    Drop(s);
                    return (204, null);
                }
            }
            return (404, AuthError("not_found", "Not Found"));
        }

        /// <summary>PostgREST RPCs: a live token is needed; then the licence is refused.</summary>
        private (int, object) Rest(string path, HttpListenerRequest req)
        {
            lock (_gate)
            {
                if (SessionOf(req) == null) return (401, RestError("PGRST301", "JWT is invalid or expired"));
            }
            string rpc = path.StartsWith("/rest/v1/rpc/") ? path.Substring("/rest/v1/rpc/".Length) : "";
            if (rpc == "check_license_v2")
                return (200, new Dictionary<string, object> { ["valid"] = false, ["reason"] = "no_license" });
            if (DataRpcs.Contains(rpc))
                return (403, RestError("license_required", "No valid Revit Extension license for this account"));
            return (404, RestError("PGRST202", "Could not find the function " + rpc));
        }

        private Dictionary<string, object> Issue(string email)
        {
            var s = new Session
            {
                Email = email, UserId = Guid.NewGuid().ToString(), Access = NewToken(), Refresh = NewToken(),
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds)
            };
            lock (_gate)
            {
                _byAccess[s.Access] = s;
                _byRefresh[s.Refresh] = s;
            }
            // The user object carries only id and email, while Supabase's user object has more
            // fields, such as aud and role.
            return new Dictionary<string, object>
            {
                ["access_token"] = s.Access,
                ["token_type"] = "bearer",
                ["expires_in"] = TokenLifetimeSeconds,
                ["expires_at"] = new DateTimeOffset(s.ExpiresAtUtc).ToUnixTimeSeconds(),
                ["refresh_token"] = s.Refresh,
                ["user"] = new Dictionary<string, object> { ["id"] = s.UserId, ["email"] = email }
            };
        }

        private void Drop(Session s)
        {
            _byAccess.Remove(s.Access);
            _byRefresh.Remove(s.Refresh);
        }

        /// <summary>The live session of the request's Bearer token, or null. Call under the lock.</summary>
        private Session SessionOf(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !_byAccess.TryGetValue(auth.Substring(7), out Session s)) return null;
            return s.ExpiresAtUtc > DateTime.UtcNow ? s : null;
        }

        /// <summary>
        /// The tokens are 64 hex characters built from two GUIDs, not JWTs as Supabase issues. A
        /// client that decodes the access token for claims such as exp or sub finds none.
        /// </summary>
        private static string NewToken() { return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); }

        private static Dictionary<string, object> AuthError(string code, string msg)
        {
            return new Dictionary<string, object> { ["error_code"] = code, ["msg"] = msg };
        }

        private static Dictionary<string, object> RestError(string code, string message)
        {
            return new Dictionary<string, object> { ["code"] = code, ["message"] = message };
        }

        private static JsonElement ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            using (JsonDocument doc = JsonDocument.Parse(reader.ReadToEnd()))
                return doc.RootElement.Clone();
        }

        private static string Str(JsonElement e, string key)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out JsonElement v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static void Write(HttpListenerResponse resp, int status, object body)
        {
            resp.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                resp.ContentType = "application/json; charset=utf-8";
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
            }
            resp.Close();
        }
    }
}
