using System;
using System.Collections.Generic;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Persisted / env-var configuration. Two data sources:
    ///  - <see cref="SourceCloud"/> (default): the cloud — Supabase Auth + PostgREST.
    ///    Config comes from <see cref="CloudConfig"/> (scaffold + overrides),
    ///    identity is the signed-in account, and there is no API base URL or license key.
    ///  - <see cref="SourceLegacy"/>: the original FastAPI office server, kept so a team
    ///    can fall back to it.
    /// Env vars take precedence over the file.
    /// </summary>
    public sealed class BoqSettings
    {
        /// <summary>The default office server.</summary>
        public const string DefaultApiBaseUrl = "http://boq-server.example:18000";

        public const string SourceCloud = "CLOUD";
        public const string SourceLegacy = "LEGACY";

        /// <summary>
        /// In-memory default. Load decides the real value from the file and the environment.
        /// </summary>
        public string DataSource { get; set; } = SourceCloud;
        public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;
        public string LicenseKey { get; set; } = "";

        public bool HasLicenseKey { get { return !string.IsNullOrWhiteSpace(LicenseKey); } }

        /// <summary>True in cloud mode (the default) — see <see cref="DataSource"/>.</summary>
        public bool IsCloud { get { return DataSource != SourceLegacy; } }
        public string SupabaseUrl { get; set; } = "";
        public string SupabaseKey { get; set; } = "";

        public static BoqSettings Load()
        {
            var s = new BoqSettings();

            try
            {
                if (System.IO.File.Exists(AppPaths.SettingsFile))
                {
                    var dict = MiniJson.Parse(System.IO.File.ReadAllText(AppPaths.SettingsFile, System.Text.Encoding.UTF8))
                               as IDictionary<string, object>;
                    s.ApiBaseUrl = MiniJson.GetString(dict, "apiBaseUrl", s.ApiBaseUrl);
                    s.LicenseKey = MiniJson.GetString(dict, "licenseKey", s.LicenseKey);
                    s.SupabaseUrl = MiniJson.GetString(dict, "supabaseUrl", s.SupabaseUrl);
                    s.SupabaseKey = MiniJson.GetString(dict, "supabaseKey", s.SupabaseKey);
                    string stored = MiniJson.GetString(dict, "dataSource", null);
                    // Files written before the cloud existed have no dataSource key but a
                    // deliberately configured LicenseKey — that upgrader keeps the server
                    // workflow they asked for. A fresh install (both empty) defaults to cloud.
                    if (string.IsNullOrWhiteSpace(stored))
                        s.DataSource = string.IsNullOrWhiteSpace(s.LicenseKey) ? SourceCloud : SourceLegacy;
                    else
                        s.DataSource = stored;
                }
            }
            catch
            {
                // A corrupt settings file must never break the add-in; fall back to defaults.
            }

            // Environment overrides - useful for pinning a test against a dev server without touching the user profile.
            string envUrl = Environment.GetEnvironmentVariable("DALNEVEX_BOQ_API_URL");
            string envKey = Environment.GetEnvironmentVariable("DALNEVEX_BOQ_LICENSE_KEY");
            // Whitespace-only environment values are ignored, so the file value stays in force.
            if (!string.IsNullOrWhiteSpace(envUrl)) s.ApiBaseUrl = envUrl;
            if (!string.IsNullOrWhiteSpace(envKey)) s.LicenseKey = envKey;

            s.ApiBaseUrl = (s.ApiBaseUrl ?? DefaultApiBaseUrl).Trim().TrimEnd('/');
            // Applied after the file, so the environment always overrides the stored dataSource.
            string envSource = Environment.GetEnvironmentVariable("DALNEVEX_BOQ_SOURCE");
            if (!string.IsNullOrWhiteSpace(envSource))
                s.DataSource = envSource;
            s.LicenseKey = (s.LicenseKey ?? "").Trim();
            // Any value other than LEGACY, including typos, normalises to CLOUD.
            s.DataSource = (s.DataSource ?? "").Trim().ToUpperInvariant() == SourceLegacy
                ? SourceLegacy : SourceCloud;
            s.SupabaseUrl = (s.SupabaseUrl ?? "").Trim().TrimEnd('/');
            s.SupabaseKey = (s.SupabaseKey ?? "").Trim();
            return s;
        }

        public void Save()
        {
            AppPaths.EnsureRoot();
            var dict = new Dictionary<string, object>
            {
                { "apiBaseUrl", (ApiBaseUrl ?? "").Trim().TrimEnd('/') },
                { "licenseKey", (LicenseKey ?? "").Trim() },
                { "dataSource", IsCloud ? SourceCloud : SourceLegacy },
                { "supabaseUrl", (SupabaseUrl ?? "").Trim().TrimEnd('/') },
                { "supabaseKey", (SupabaseKey ?? "").Trim() }
            };
            // Written without a BOM. Load reads the file as UTF-8 either way.
            System.IO.File.WriteAllText(AppPaths.SettingsFile, MiniJson.Serialize(dict), new System.Text.UTF8Encoding(false));
        }

        /// <summary>Validate an http/https URL before using it as the API base.</summary>
        public static bool IsValidUrl(string url)
        {
            Uri uri;
            // Only absolute http and https URLs pass, so a bare host:port is rejected.
            return Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
