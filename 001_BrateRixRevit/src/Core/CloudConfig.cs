using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Where the cloud lives: the Supabase project (URL + anon key) and the website pages the
    /// dialogs link to. The scaffold is <c>cloud.json</c>, shipped beside the add-in DLL; the
    /// settings' <c>supabaseUrl</c>/<c>supabaseKey</c> override it when set.
    /// </summary>
    public sealed class CloudConfig
    {
        /// <summary>The shipped scaffold's file name, next to the add-in assembly.</summary>
        public const string FileName = "cloud.json";

        /// <summary>Project URL without a trailing '/'.</summary>
        public string SupabaseUrl { get; set; } = "";
        /// <summary>The project's public anon key, sent as <c>apikey</c>.</summary>
        public string SupabaseKey { get; set; } = "";
        public string WebsiteUrl { get; set; } = "";
        public string ProductPageUrl { get; set; } = "";
        public string ForgotPasswordUrl { get; set; } = "";
        public string RegisterUrl { get; set; } = "";

        /// <summary>True when a project URL and its anon key are both known.</summary>
        public bool IsConfigured
        {
            get { return BoqSettings.IsValidUrl(SupabaseUrl) && !string.IsNullOrWhiteSpace(SupabaseKey); }
        }

        /// <summary>Scaffold, then the settings' overrides. A missing or corrupt <c>cloud.json</c>
        /// leaves the values empty, so <see cref="IsConfigured"/> is false.</summary>
        public static CloudConfig Load(BoqSettings settings)
        {
            var c = new CloudConfig();
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(CloudConfig).Assembly.Location), FileName);
                if (File.Exists(path))
                {
                    var dict = MiniJson.Parse(File.ReadAllText(path, Encoding.UTF8)) as IDictionary<string, object>;
                    c.SupabaseUrl = MiniJson.GetString(dict, "supabaseUrl", "");
                    c.SupabaseKey = MiniJson.GetString(dict, "supabaseKey", "");
                    c.WebsiteUrl = MiniJson.GetString(dict, "websiteUrl", "");
                    c.ProductPageUrl = MiniJson.GetString(dict, "productPageUrl", "");
                    c.ForgotPasswordUrl = MiniJson.GetString(dict, "forgotPasswordUrl", "");
                    c.RegisterUrl = MiniJson.GetString(dict, "registerUrl", "");
                }
            }
            catch
            {
                // Same stance as BoqSettings: a broken scaffold never breaks the add-in.
            }

            if (settings != null && !string.IsNullOrWhiteSpace(settings.SupabaseUrl)) c.SupabaseUrl = settings.SupabaseUrl;
            if (settings != null && !string.IsNullOrWhiteSpace(settings.SupabaseKey)) c.SupabaseKey = settings.SupabaseKey;
            c.SupabaseUrl = c.SupabaseUrl.Trim().TrimEnd('/');
            c.SupabaseKey = c.SupabaseKey.Trim();
            return c;
        }
    }
}
