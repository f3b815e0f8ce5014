using System.Net.Http;
using System.Text.Json;

namespace TalvoLix;

/// <summary>
/// A tiny, silent "is there a newer version?" check against the same feed the download
/// site already keeps current. Everything is best-effort: offline, a firewall, or a feed
/// that's down must never raise, block a user, or prompt in front of work. It does not
/// resume on the caller's thread, treats a missing/garbled response as "no opinion", and
/// caps its wait.
///
/// The feed is <c>downloads/revit-extension/version.json</c>:
/// <c>{ "version":"2.9.0", "url":"https://.../installer/setup.exe", "notes":"…" }</c>
/// </summary>
internal static class UpdateCheck
{
    public const string FeedUrl = "https://downloads.example/downloads/revit-extension/version.json";
    /// <summary>
    /// One shared client for all checks. When the 5 s timeout is hit, it surfaces as
    /// TaskCanceledException, which is caught below.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(5) };

    public sealed record Release(string Version, string Url, string Notes);

    /// <summary>Null on any hiccup, taken with a grain of salt either way.</summary>
    public static async Task<Release?> LatestAsync()
    {
        try
        {
            // ConfigureAwait(false) means the continuation never needs the caller's UI thread.
            using var response = await Client.GetAsync(FeedUrl).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // Malformed JSON throws JsonException, which maps to null.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            // If the root is not an object, or "version" is not a string, this throws
            // InvalidOperationException, which also maps to null.
            var version = root.TryGetProperty("version", out var v) ? v.GetString() : null;
            if (version is null) return null;
            return new Release(version,
                root.TryGetProperty("url",   out var u) ? u.GetString() ?? "" : "",
                root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        { return null; }
    }

    /// <summary>True when <paramref name="latest"/> is strictly newer than <paramref name="current"/>.</summary>
    public static bool IsNewer(string latest, Version? current)
    {
        // tolerate a leading v and a four-part server version; only X.Y.Z decides
        var text = latest.Trim().TrimStart('v', 'V');
        // An unparseable feed version or an unknown current version never reports an update.
        if (!Version.TryParse(text, out var wanted) || current is null) return false;
        return new Version(wanted.Major, wanted.Minor, Math.Max(0, wanted.Build))
             > new Version(current.Major, current.Minor, Math.Max(0, current.Build));
    }
}
