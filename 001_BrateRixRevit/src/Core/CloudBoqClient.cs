using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// The cloud data source: an <see cref="IBoqDataSource"/> that reads Supabase
    /// PostgREST directly instead of the office FastAPI.
    ///
    /// All reads go through RPC functions — <c>boq_template</c>, <c>boq_catalogs</c>,
    /// <c>boq_latest_prices</c>, <c>boq_price_sources</c> — as GET requests carrying the
    /// session's access token as Bearer and the anon key as apikey. Table reads page by
    /// <see cref="PageSize"/> until a short page comes back.
    ///
    /// Transport is one blocking call, the same threading contract as the FastAPI client.
    /// </summary>
    public sealed class CloudBoqClient : IBoqDataSource
    {
        /// <summary>PostgREST row cap per request.</summary>
        public const int PageSize = 1000;

        /// <summary>Read timeout — the safety net for a hung connection.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

        private readonly Func<string> _token;
        private readonly CloudConfig _config;

        /// <summary>The settings/session-backed client every Revit command uses: config from
        /// <see cref="AccountService.Config"/>, token from
        /// <see cref="AccountService.AccessToken"/> (refreshes transparently).</summary>
        public CloudBoqClient() : this(AccountService.Config, AccountService.AccessToken)
        {
        }

        /// <summary>
        /// The token comes from a delegate that is called on every request, so a refreshed token is
        /// picked up without rebuilding the client.
        /// </summary>
        public CloudBoqClient(CloudConfig config, Func<string> accessToken)
        {
            _config = config ?? throw new ArgumentNullException("config");
            _token = accessToken ?? throw new ArgumentNullException("accessToken");
        }

        public string Describe
        {
            get
            {
                // Reads live account state on each access, so the label follows sign-in and
                // sign-out.
                string who = AccountService.SignedInEmail;
                return "BrateRix-th Cloud" + (who != null ? " · " + who : "");
            }
        }

        /// <summary>No PDF endpoint in cloud mode — the extension draws the PDF locally.</summary>
        public bool SupportsServerPdf { get { return false; } }

        public byte[] GeneratePor4Pdf(string title, string subtitle, IEnumerable<ReportRow> rows,
            double grandTotal)
        {
            throw new System.NotSupportedException("PDF is printed locally in cloud mode.");
        }

        /// <summary>BOQ rows for a catalog + discipline, flattened by
        /// <see cref="BoqTemplateItem.FromJson"/>.</summary>
        public List<BoqTemplateItem> GetBoqItems(string catalog = "PROJECT", string discipline = null)
        {
            string query = "p_catalog=" + Uri.EscapeDataString(catalog ?? "PROJECT");
            if (!string.IsNullOrEmpty(discipline))
                query += "&p_discipline=" + Uri.EscapeDataString(discipline);

            var all = new List<BoqTemplateItem>();
            // Loops until a short page arrives. Unlike the price loop there is no offset cap, so a
            // server that ignores offset never ends this loop.
            for (int offset = 0; ; offset += PageSize)
            {
                List<IDictionary<string, object>> page = Rpc("boq_template", query + Page(offset));
                foreach (IDictionary<string, object> obj in page)
                    all.Add(BoqTemplateItem.FromJson(obj));
                if (page.Count < PageSize)
                    break;
            }
            return all;
        }

        /// <summary>GET /rpc/boq_catalogs — distinct catalog names for the selector.
        /// Same soft fallback as the FastAPI client: an older deployment without the
        /// route still yields the one catalog every library has.</summary>
        public List<string> GetCatalogs()
        {
            try
            {
                // A license or sign-in failure is rethrown so the UI can react to it. Only other
                // failures fall back to the default catalog.
                List<string> all = RpcStrings("boq_catalogs");
                return all.Count > 0 ? all : new List<string> { "PROJECT" };
            }
            catch (LicenseRequiredException)
            {
                throw;
            }
            catch (SignInRequiredException)
            {
                throw;
            }
            catch
            {
                return new List<string> { "PROJECT" };
            }
        }

        /// <summary>GET /rpc/boq_latest_prices — the latest prices for that source.</summary>
        public List<PriceItem> GetAllPriceItems(string priceSource = "CONTRACT", string search = null)
        {
            string query = "p_price_source=" + Uri.EscapeDataString(priceSource ?? "CONTRACT");
            if (!string.IsNullOrEmpty(search))
                query += "&p_search=" + Uri.EscapeDataString(search);

            var all = new List<PriceItem>();
            for (int offset = 0; ; offset += PageSize)
            {
                List<IDictionary<string, object>> page = Rpc("boq_latest_prices", query + Page(offset));
                foreach (IDictionary<string, object> obj in page)
                    all.Add(PriceItem.FromJson(obj));
                // The offset cap stops the loop even if the server ignores offset and keeps
                // returning full pages.
                if (page.Count < PageSize || offset > 1000000)
                    break;
            }
            return all;
        }

        /// <summary>GET /rpc/boq_price_sources. Same soft fallback as GetCatalogs.</summary>
        public List<string> GetPriceSources()
        {
            try
            {
                List<string> all = RpcStrings("boq_price_sources");
                return all.Count > 0 ? all : new List<string> { "CONTRACT" };
            }
            catch (LicenseRequiredException)
            {
                throw;
            }
            catch (SignInRequiredException)
            {
                throw;
            }
            catch
            {
                return new List<string> { "CONTRACT" };
            }
        }

        private static string Page(int offset)
        {
            // Invariant culture keeps the numbers free of locale separators in the query.
            return string.Format(CultureInfo.InvariantCulture, "&limit={0}&offset={1}",
                PageSize, offset);
        }

        /// <summary>RPCs returning a table: an array of row objects out.</summary>
        private List<IDictionary<string, object>> Rpc(string function, string query)
        {
            // The separator goes in only when a query exists, so no dangling "?" is sent.
            object json = Get("/rest/v1/rpc/" + function + (string.IsNullOrEmpty(query) ? "" : "?" + query));
            var result = new List<IDictionary<string, object>>();
            var list = json as List<object>;
            if (list != null)
                foreach (object item in list)
                {
                    var d = item as IDictionary<string, object>;
                    if (d != null) result.Add(d);
                }
            return result;
        }

        /// <summary>RPCs returning a scalar array (boq_catalogs / boq_price_sources).</summary>
        private List<string> RpcStrings(string function)
        {
            var result = new List<string>();
            var list = Get("/rest/v1/rpc/" + function) as List<object>;
            if (list != null)
                foreach (object item in list)
                {
                    var s = item as string;
                    if (s != null) result.Add(s);
                }
            return result;
        }

        /// <summary>One GET with a freshly obtained access token; failures map onto typed exceptions.</summary>
        private object Get(string pathAndQuery)
        {
            // Checked before requesting a token, so an unconfigured install errors here and does
            // not ask the user to sign in.
            if (!_config.IsConfigured)
                throw new CloudException("ยังไม่ได้ตั้งค่า BrateRix-th Cloud (cloud.json)",
                    null, "not_configured");

            string url = _config.SupabaseUrl + pathAndQuery;
            CloudHttp.Result result = CloudHttp.Send(System.Net.Http.HttpMethod.Get,
                url, RestHeaders(_config, _token()), null, DefaultTimeout);
            if (!result.Ok)
                throw ToException(result);

            try
            {
                return MiniJson.Parse(result.Text);
            }
            catch (FormatException ex)
            {
                throw new CloudException("ข้อมูลตอบกลับไม่ถูกต้อง: " + ex.Message);
            }
        }

        internal static Dictionary<string, string> RestHeaders(CloudConfig cfg, string accessToken)
        {
            return new Dictionary<string, string>
            {
                { "apikey", cfg.SupabaseKey },
                { "Authorization", "Bearer " + accessToken }
            };
        }

        /// <summary>
        /// Map a failed response onto the typed exceptions. <c>not_signed_in</c> (and a
        /// bare 401 / PostgREST JWT error) mean the token is dead → the UI re-shows the
        /// sign-in form; anything else is a plain error string.
        /// </summary>
        internal static CloudException ToException(CloudHttp.Result r)
        {
            string code, message;
            CloudHttp.ErrorInfo(r, out code, out message);

            // Checked before the 401 test so a license refusal is never mistaken for an expired
            // session, whatever its status.
            if (code == "license_required")
            {
                // The account signed in fine but has no valid Revit seat — not a
                // sign-in problem, so re-entering the password would not help.
                AccountService.InvalidateLicense();
                return new LicenseRequiredException(
                    "บัญชีนี้ยังไม่มีสิทธิ์ใช้งาน Revit Extension (ไม่มี License หรือหมดอายุแล้ว)");
            }

            // PGRST301 and PGRST303 are PostgREST JWT error codes, treated the same as a bare 401.
            if (r.Status == 401 || code == "not_signed_in"
                || code == "PGRST301" || code == "PGRST303")
            {
                return new SignInRequiredException(
                    "เซสชันหมดอายุ กรุณาเข้าสู่ระบบอีกครั้ง");
            }

            return new CloudException(
                "BrateRix-th Cloud ตอบกลับผิดพลาด (HTTP " + r.Status + "): " + message,
                r.Status, code);
        }
    }
}
