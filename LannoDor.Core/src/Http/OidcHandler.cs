using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using System.Net;
using System.Net.Http.Headers;

namespace LannoDor.Core.Http;

public class OidcHandler : DelegatingHandler
{
    private readonly OidcService _oidcService;
    private readonly IConnectivityService _connectivityService;

    public OidcHandler(OidcService oidcService, IConnectivityService connectivityService)
    {
        _oidcService = oidcService;
        _connectivityService = connectivityService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // should not be necessary since the request always comes from the app, but just to cover anything missing from the connectivity check
        if (!_connectivityService.IsConnected)
        {
            // Returns a synthetic 503 offline; no inner handler is called.
            var responseMessage = new HttpResponseMessage();
            responseMessage.StatusCode = HttpStatusCode.ServiceUnavailable;
            responseMessage.ReasonPhrase = "Connection failed";
            return responseMessage;
        }
        
        // check JWT and/or refresh if expired
        return string.IsNullOrWhiteSpace(_oidcService.Tokens?.ApiToken) 
            ? await base.SendAsync(request, cancellationToken).ConfigureAwait(false)
            : await SendWithJwtAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Retries at most once, and only when a 401 coincides with a token expired or expiring within
    /// five minutes; other 401s are returned unchanged.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithJwtAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _oidcService.Tokens!.ApiToken);

        var response = await base.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // check for Unauthorized, which can occur due to a jwt with different claims
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // check if it's expired
        var jwt = _oidcService.Tokens.ApiToken!.ToJwt();
        // A token counts as expired within five minutes of ValidTo, e.g. ValidTo 10:03 checked at
        // 10:00 is expired.
        var isJwtExpired = jwt.ValidTo - DateTimeOffset.Now.AddMinutes(5)  < TimeSpan.Zero;
        if (!isJwtExpired)
        {
            return response;
        }

        // try to refresh
        var refreshSuccessful = await _oidcService.RefreshTokensAsync(cancellationToken);
        if (!refreshSuccessful)
        {
            // A failed refresh returns the original 401.
            return response;
        }

        // set the refreshed token
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _oidcService.Tokens?.ApiToken);
        // Same request message is resent; this second response is returned as is.
        return await base.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
    }
}
