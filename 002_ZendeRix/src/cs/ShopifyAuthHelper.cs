using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using static ZendeRix.Models.SettingsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// Helper to manage Shopify authentication.
    /// Supports both traditional static Admin API Access Token and Client ID/Secret Credentials.
    /// If using Client ID and Secret, it fetches a new token automatically before expiration.
    /// </summary>
    public static class ShopifyAuthHelper
    {
        // Lock for thread-safe token refreshing
        private static readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        // Refresh safety buffer so token doesn't expire mid-request
        private const int ExpirySafetyBufferSeconds = 60; 

        // Token lifetime used when the response carries no expires_in
        private const int FallbackTtlSeconds = 82800;

        /// <summary>
        /// Ensures the settings object contains a valid token, fetching or refreshing if needed.
        /// Returns the access token string or null on failure.
        /// </summary>
        public static async Task<string?> EnsureAccessTokenAsync(Shopifysettings? settings, CancellationToken cancellationToken = default)
        {
            // Without a domain no token URL can be built, in either mode.
            if (settings == null) return null;
            if (string.IsNullOrWhiteSpace(settings.ShopDomain)) return null;

            // If no client credentials are provided, use the static Access Token directly
            if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
            {
                // Static-token mode: TokenExpiresAt is never consulted, and the stored token is
                // returned as is.
                return string.IsNullOrWhiteSpace(settings.AccessToken) ? null : settings.AccessToken;
            }

            // Check if token is currently valid
            if (IsTokenStillValid(settings))
            {
                // Fast path without the lock, so most calls never wait.
                return settings.AccessToken;
            }

            // Need to refresh, lock to avoid multiple concurrent refresh calls
            await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Another caller may have refreshed while this one waited, so re-checking avoids a
                // second token request.
                if (IsTokenStillValid(settings)) return settings.AccessToken;
                return await FetchTokenAsync(settings, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally, so a throwing fetch cannot leave the lock held.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Forces refreshing the Shopify credentials regardless of expiration.
        /// </summary>
        public static async Task<string?> ForceRefreshAsync(Shopifysettings? settings, CancellationToken cancellationToken = default)
        {
            // Skips both the domain and validity checks and always calls the endpoint. The shared
            // lock serialises it with EnsureAccessTokenAsync.
            if (settings == null) return null;

            await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await FetchTokenAsync(settings, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private static bool IsTokenStillValid(Shopifysettings s)
        {
            if (string.IsNullOrWhiteSpace(s.AccessToken)) return false;
            // Worked example: a token with 45 s left fails this test because 45 is below the 60 s
            // buffer, and it is refreshed.
            return s.TokenExpiresAt > DateTime.UtcNow.AddSeconds(ExpirySafetyBufferSeconds);
        }

        /// <summary>
        /// Fetches a fresh access token using client_credentials.
        /// </summary>
        private static async Task<string?> FetchTokenAsync(Shopifysettings settings, CancellationToken cancellationToken)
        {
            var normalizedDomain = ShopifyHelper.NormalizeShopDomain(settings.ShopDomain);
            var url = $"{normalizedDomain}/admin/oauth/access_token";

            var options = new RestClientOptions(url);
            var client = new RestClient(options);
            
            try
            {
                var request = new RestRequest(url, Method.Post);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("grant_type", "client_credentials");
                request.AddParameter("client_id", settings.ClientId!);
                request.AddParameter("client_secret", settings.ClientSecret!);

                var response = await client.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);

                // On any failure the settings are left unchanged and the old token is returned,
                // even if already expired. Callers cannot tell this from a fresh token.
                if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
                {
                    // On failure, fall back to the existing token if there is one, otherwise null
                    return string.IsNullOrWhiteSpace(settings.AccessToken) ? null : settings.AccessToken;
                }

                TokenResponse? tr;
                try
                {
                    // Malformed JSON is handled the same way as a response with no token.
                    tr = JsonConvert.DeserializeObject<TokenResponse>(response.Content);
                }
                catch
                {
                    tr = null;
                }

                if (tr == null || string.IsNullOrWhiteSpace(tr.AccessToken))
                {
                    return string.IsNullOrWhiteSpace(settings.AccessToken) ? null : settings.AccessToken;
                }

                // Cache token and expiration in settings object
                var ttl = tr.ExpiresIn > 0 ? tr.ExpiresIn : FallbackTtlSeconds;
                // The settings object is updated in place; nothing here saves it.
                settings.AccessToken = tr.AccessToken;
                settings.TokenExpiresAt = DateTime.UtcNow.AddSeconds(ttl);
                
                return tr.AccessToken;
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Maps the token response fields. A missing expires_in deserializes to 0, which selects
        /// the fallback lifetime.
        /// </summary>
        private sealed class TokenResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; } = "";

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }

            [JsonProperty("scope")]
            public string Scope { get; set; } = "";
        }
    }
}
