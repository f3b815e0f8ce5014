using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Blocking JSON transport for the cloud (Supabase Auth + PostgREST). An HTTP error status is a
    /// <see cref="Result"/> for the caller to map; only transport failures throw
    /// <see cref="CloudException"/>.
    /// </summary>
    public static class CloudHttp
    {
        /// <summary>One answer: status and body text.</summary>
        public sealed class Result
        {
            public bool Ok { get; set; }
            public int Status { get; set; }
            public string Text { get; set; }
        }

        /// <summary>Shared client; each request carries its own timeout.</summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>Send one request with the given headers and optional JSON body and wait for the answer.
        /// Runs on the thread pool, so blocking does not deadlock a caller with a synchronization context.</summary>
        public static Result Send(HttpMethod method, string url, Dictionary<string, string> headers,
            string jsonBody, TimeSpan timeout)
        {
            return Task.Run(async () =>
            {
                using (var cts = new CancellationTokenSource(timeout))
                using (var request = new HttpRequestMessage(method, url))
                {
                    request.Headers.Accept.ParseAdd("application/json");
                    if (headers != null)
                        foreach (KeyValuePair<string, string> h in headers)
                            request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (jsonBody != null)
                        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    try
                    {
                        using (HttpResponseMessage response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false))
                        {
                            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            return new Result { Ok = response.IsSuccessStatusCode, Status = (int)response.StatusCode, Text = text };
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        throw new CloudException("หมดเวลาเชื่อมต่อ BrateRix-th Cloud (" + timeout.TotalSeconds + " s)");
                    }
                    catch (HttpRequestException ex)
                    {
                        throw new CloudException("เชื่อมต่อ BrateRix-th Cloud ไม่สำเร็จ: " + (ex.InnerException?.Message ?? ex.Message));
                    }
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>Error code and message of a failed answer: GoTrue (<c>error_code</c>/<c>msg</c>,
        /// older <c>error</c>/<c>error_description</c>) or PostgREST (<c>code</c>/<c>message</c>).
        /// A body that is not JSON gives no code and the raw text as the message.</summary>
        public static void ErrorInfo(Result r, out string code, out string message)
        {
            IDictionary<string, object> d = null;
            try { d = MiniJson.Parse(r.Text) as IDictionary<string, object>; }
            catch (FormatException) { }
            code = MiniJson.GetString(d, "error_code") ?? MiniJson.GetString(d, "code") ?? MiniJson.GetString(d, "error");
            message = MiniJson.GetString(d, "msg") ?? MiniJson.GetString(d, "message")
                ?? MiniJson.GetString(d, "error_description") ?? r.Text;
        }
    }
}
