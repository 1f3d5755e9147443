using LannoDor.Client.Entities.Stats;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// Gets the signed-in user's token for the stats service from the API (account/stats-token) and
    /// keeps it until it runs out, the caller forces a refresh, or the user signs out.
    /// </summary>
    public class StatsAuthorizationServiceClient
    {
        private readonly HttpClient _httpClient;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private StatsToken _token;

        public StatsAuthorizationServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Null when no token can be had (signed out, or the API refuses).
        /// </summary>
        public async Task<string> GetStatsToken(bool forceRefresh = false)
        {
            await _lock.WaitAsync();
            try
            {
                if (!forceRefresh && _token != null && _token.Expiration > DateTimeOffset.UtcNow)
                    return _token.Token;

                var result = await _httpClient.GetAsync("account/stats-token").ToServerResult<StatsToken>();
                _token = result.IsSuccessful ? result.Payload : null;
                return _token?.Token;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Forgets the token, so the next user gets their own.
        /// </summary>
        public void SignOut()
        {
            _token = null;
        }
    }
}
