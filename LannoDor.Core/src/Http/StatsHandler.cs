/*
 * Attaches a Stats bearer token to each outgoing request. On a 401 response it asks for a forced
 * token refresh and sends the request once more, returning that second response whatever its
 * status.
 */
using LannoDor.Client;
using System.Net;
using System.Net.Http.Headers;

namespace LannoDor.Core.Http
{
    /// <summary>
    /// Handle Stats requests.
    /// </summary>
    public class StatsHandler : DelegatingHandler
    {
        private readonly StatsAuthorizationServiceClient _statsAuthorizationService;

        public StatsHandler(StatsAuthorizationServiceClient statsAuthorizationService)
        {
            _statsAuthorizationService = statsAuthorizationService;
        }

        /// <inheritdoc />
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await SetAuthorizationHeader(request)
                .ConfigureAwait(false);

            var response = await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // When Client receives an unauthorized error (401), we force a token refresh
            // and retry the call once.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            // set explicitly the access token and retry once
            await SetAuthorizationHeader(request, true)
                .ConfigureAwait(false);

            // The same request object is resent with the refreshed header, and a second 401 is
            // returned as it is, with no further retry.
            return await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The first attempt passes forceRefresh as false and the retry passes true, so only a 401
        /// forces a new token from GetStatsToken.
        /// </summary>
        private async Task SetAuthorizationHeader(HttpRequestMessage request, bool forceRefresh = false)
        {
            var token = await _statsAuthorizationService.GetStatsToken(forceRefresh)
                .ConfigureAwait(false);
            // This replaces any Authorization header already set on the request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }
}
