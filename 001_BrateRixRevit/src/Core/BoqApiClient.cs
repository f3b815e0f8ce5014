using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrateRix.Revit.Core
{
    /// <summary>Raised when the BOQ API cannot be reached or returns an error.</summary>
    public sealed class BoqApiException : Exception
    {
        public int? StatusCode { get; }

        public BoqApiException(string message, int? statusCode = null, Exception inner = null)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Thin wrapper over the office FastAPI server. No third-party HTTP library, only System.Net.Http.
    /// </summary>
    public sealed class BoqApiClient : IBoqDataSource
    {
        /// <summary>Short timeout for connectivity checks and catalog fetches.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
        /// <summary>PDF generation can be slow on large reports; give it more headroom.</summary>
        public static readonly TimeSpan PdfTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// One client is shared by all instances so sockets are reused. Per-instance state such as
        /// the base URL and key is set on each request instead.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        /// <summary>Header the server's optional guard middleware checks on every /api request.
        /// It stops a random port-scanner from freely pulling BOQ data; it is NOT account auth.</summary>
        public const string LicenseKeyHeader = "X-BOQ-License-Key";

        private readonly BoqSettings _settings;

        public BoqApiClient(BoqSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>Timeouts are applied per request, so the shared client itself never times out.</summary>
        private static HttpClient CreateHttpClient()
        {
            // An infinite timeout here lets each request's own CancellationTokenSource decide,
            // such as 10 s for catalogs and 30 s for PDF.
            var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrateRix-th-RevitExtension/2.0");
            return client;
        }

        public string BaseUrl { get { return _settings.ApiBaseUrl; } }

        public string Describe { get { return "Server เดิม: " + _settings.ApiBaseUrl; } }

        /// <summary>The FastAPI server can render the styled PortraitReport PDF itself.</summary>
        public bool SupportsServerPdf { get { return true; } }

        /// <summary>GET /health - returns the decoded payload (has_data/total/sources...).</summary>
        public IDictionary<string, object> Health()
        {
            // A non-object payload, such as an array, yields an empty dictionary instead of
            // throwing.
            return GetJson("/health", DefaultTimeout) as IDictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>GET /boq-template?catalog=PROJECT - the library's columns.</summary>
        public List<BoqTemplateItem> GetBoqItems(string catalog = "PROJECT", string discipline = null)
        {
            // A null catalog is sent as PROJECT, matching the default parameter value.
            string path = "/boq-template?catalog=" + Uri.EscapeDataString(catalog ?? "PROJECT");
            if (!string.IsNullOrEmpty(discipline))
                path += "&discipline=" + Uri.EscapeDataString(discipline);

            var items = new List<BoqTemplateItem>();
            foreach (IDictionary<string, object> obj in AsObjectList(GetJson(path, DefaultTimeout)))
                items.Add(BoqTemplateItem.FromJson(obj));
            return items;
        }

        /// <summary>GET /boq-template/catalogs - distinct catalog names for the selector.</summary>
        public List<string> GetCatalogs()
        {
            try
            {
                List<string> all = AsStringList(GetJson("/boq-template/catalogs", DefaultTimeout));
                // An empty list is treated like a missing route, so the selector is never empty.
                return all.Count > 0 ? all : new List<string> { "PROJECT" };
            }
            catch
            {
                // Older servers (or a catalog-less deployment) have no such route - fall back
                // to the single default catalog so the selector still shows something sensible.
                return new List<string> { "PROJECT" };
            }
        }

        /// <summary>GET /price-items pages - the resolved contract/project prices for a source.</summary>
        public List<PriceItem> GetAllPriceItems(string priceSource = "CONTRACT", string search = null)
        {
            var all = new List<PriceItem>();
            int offset = 0;
            // Stops on a short page. With 2,500 items, the pages hold 1000, 1000 and 500 rows, so
            // there are three requests.
            for (;;)
            {
                string path = string.Format(
                    CultureInfo.InvariantCulture,
                    "/price-items?limit={0}&offset={1}&price_source={2}",
                    PriceItemsPageSize,
                    offset,
                    Uri.EscapeDataString(priceSource ?? "CONTRACT"));
                if (!string.IsNullOrEmpty(search))
                    path += "&search=" + Uri.EscapeDataString(search);

                List<IDictionary<string, object>> page = AsObjectList(GetJson(path, DefaultTimeout));
                foreach (IDictionary<string, object> obj in page)
                    all.Add(PriceItem.FromJson(obj));

                // A short page means we reached the end; the cap is a belt-and-braces guard
                // against a pagination bug looping forever on a server that ignores offset.
                if (page.Count < PriceItemsPageSize || offset > 1000000)
                    break;
                // The cap is checked before this increment, so the last page fetched starts at
                // offset 1,001,000.
                offset += PriceItemsPageSize;
            }
            return all;
        }

        /// <summary>Page size sent as the API's <c>limit</c>.</summary>
        public const int PriceItemsPageSize = 1000;

        /// <summary>GET /price-items/sources - the library's price sources for that selector.</summary>
        public List<string> GetPriceSources()
        {
            try
            {
                List<string> all = AsStringList(GetJson("/price-items/sources", DefaultTimeout));
                return all.Count > 0 ? all : new List<string> { "CONTRACT" };
            }
            catch
            {
                // Same stance as GetCatalogs: an older server without this route still yields
                // the one source a library always has.
                return new List<string> { "CONTRACT" };
            }
        }

        /// <summary>POST /reports/por4 - the server renders the styled PortraitReport PDF.</summary>
        public byte[] GeneratePor4Pdf(string title, string subtitle, IEnumerable<ReportRow> rows, double grandTotal)
        {
            var rowObjs = new List<object>();
            foreach (ReportRow r in rows)
            {
                // Description is cut to 255 characters and the unit to 30, which keeps the server
                // from rejecting long values.
                rowObjs.Add(new Dictionary<string, object>
                {
                    { "no", r.No },
                    { "description", Truncate(r.Description, 255) },
                    { "quantity", Num(r.Quantity) },
                    // `unit` is NOT NULL on the server; send "-" when empty.
                    { "unit", Truncate(string.IsNullOrEmpty(r.Unit) ? "-" : r.Unit, 30) },
                    { "material_unit_price", Num(r.MaterialUnitPrice) },
                    { "material_amount", Num(r.MaterialAmount) },
                    { "labor_unit_price", Num(r.LaborUnitPrice) },
                    { "labor_amount", Num(r.LaborAmount) },
                    { "total_amount", Num(r.TotalAmount) },
                    { "note", r.Note ?? "" },
                    { "is_unpriced", r.IsUnpriced }
                });
            }

            var body = new Dictionary<string, object>
            {
                { "title", title ?? "" },
                { "subtitle", subtitle ?? "" },
                { "rows", rowObjs },
                { "grand_total", Num(grandTotal) }
            };

            // Asks for application/pdf, and the raw bytes are returned as received without
            // parsing.
            return Send(HttpMethod.Post, "/reports/por4", MiniJson.Serialize(body), PdfTimeout, "application/pdf").Bytes;
        }

        /// <summary>Invariant-culture number for JSON (avoids "1,5" on Thai locales).</summary>
        private static decimal Num(double v)
        {
            // Up to twelve decimals with no trailing zeros, so 1.50 is sent as 1.5 and 3.0 as 3.
            return decimal.Parse(v.ToString("0.############", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private static string Truncate(string s, int max)
        {
            s = s ?? "";
            // Cuts by UTF-16 code units, so a surrogate pair at the boundary can be split.
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private object GetJson(string path, TimeSpan timeout)
        {
            Response resp = Send(HttpMethod.Get, path, null, timeout, "application/json");
            try
            {
                return MiniJson.Parse(resp.Text);
            }
            catch (FormatException ex)
            {
                // Parse errors become a BoqApiException with no status code, unlike HTTP failures.
                throw new BoqApiException("Invalid response from server: " + ex.Message);
            }
        }

        private sealed class Response
        {
            public byte[] Bytes;
            /// <summary>
            /// The text is decoded on each access, and the bytes are kept because PDF callers need
            /// them raw.
            /// </summary>
            public string Text { get { return Encoding.UTF8.GetString(Bytes); } }
        }

        /// <summary>
        /// Run one request to completion. The work runs on the thread pool, so blocking on
        /// GetResult() does not deadlock a caller that owns a synchronization context.
        /// </summary>
        private Response Send(HttpMethod method, string path, string jsonBody, TimeSpan timeout, string accept)
        {
            // Checked before every request, so a bad URL in settings fails fast with a clear
            // message rather than an HttpClient error.
            if (!BoqSettings.IsValidUrl(_settings.ApiBaseUrl))
                throw new BoqApiException("API URL is not valid: " + _settings.ApiBaseUrl);

            string url = _settings.ApiBaseUrl.TrimEnd('/') + path;
            return Task.Run(async () =>
            {
                using (var cts = new CancellationTokenSource(timeout))
                using (var request = new HttpRequestMessage(method, url))
                {
                    request.Headers.Accept.ParseAdd(accept);
                    // The header is sent only when a key is configured, so servers without the
                    // guard get no empty header.
                    if (_settings.HasLicenseKey)
                        request.Headers.TryAddWithoutValidation(LicenseKeyHeader, _settings.LicenseKey);
                    if (jsonBody != null)
                        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    HttpResponseMessage response;
                    try
                    {
                        response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException ex)
                    {
                        throw new BoqApiException("Connection timed out (" + timeout.TotalSeconds + " s): " + url, null, ex);
                    }
                    catch (HttpRequestException ex)
                    {
                        // The inner exception usually holds the socket or DNS reason, which is
                        // more useful than the generic wrapper text.
                        throw new BoqApiException("Cannot connect to " + _settings.ApiBaseUrl + ": " + (ex.InnerException?.Message ?? ex.Message), null, ex);
                    }

                    using (response)
                    {
                        // The body is read before the status check so DescribeError can pull the
                        // server's detail.
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                            throw new BoqApiException(DescribeError((int)response.StatusCode, bytes), (int)response.StatusCode);

                        return new Response { Bytes = bytes };
                    }
                }
            }).GetAwaiter().GetResult();
        }

        private static string DescribeError(int status, byte[] body)
        {
            string detail = null;
            try
            {
                var json = MiniJson.Parse(Encoding.UTF8.GetString(body)) as IDictionary<string, object>;
                object d;
                // A non-string detail, such as a validation error list, is re-serialised to JSON
                // text.
                if (json != null && json.TryGetValue("detail", out d) && d != null)
                    detail = d as string ?? MiniJson.Serialize(d);
            }
            catch
            {
                // Non-JSON error bodies are fine; we report the status code alone.
            }

            // A 401 here comes from the license-key guard, so the message points the user at the
            // key setting.
            if (status == 401)
                return "HTTP 401 — License key ไม่ถูกต้อง (ตั้งค่าได้ที่ปุ่ม Check BOQ API)" + (detail != null ? "\n" + detail : "");
            return "HTTP " + status + (detail != null ? " — " + detail : "");
        }

        /// <summary>Keep only the object entries of a JSON array. Any other shape yields an empty list.</summary>
        private static List<IDictionary<string, object>> AsObjectList(object json)
        {
            var result = new List<IDictionary<string, object>>();
            var list = json as List<object>;
            if (list != null)
                foreach (object item in list)
                {
                    var d = item as IDictionary<string, object>;
                    if (d != null)
                        result.Add(d);
                }
            return result;
        }

        private static List<string> AsStringList(object json)
        {
            var result = new List<string>();
            var list = json as List<object>;
            if (list != null)
                foreach (object item in list)
                {
                    var s = item as string;
                    if (s != null)
                        result.Add(s);
                }
            return result;
        }
    }
}
