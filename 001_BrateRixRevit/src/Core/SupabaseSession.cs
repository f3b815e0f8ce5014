using System;

namespace BrateRix.Revit.Core
{
    /// <summary>Tokens and identity returned by a successful sign-in or refresh.</summary>
    public sealed class SupabaseSession
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }

        /// <summary>True when an access token exists and stays valid for at least <paramref name="margin"/>.</summary>
        public bool IsFresh(TimeSpan margin)
        {
            // Both times are UTC. A margin makes a token that is about to expire count as stale,
            // so it is refreshed before a call rather than failing partway through.
            return !string.IsNullOrEmpty(AccessToken) && DateTime.UtcNow + margin < ExpiresAtUtc;
        }
    }
}
