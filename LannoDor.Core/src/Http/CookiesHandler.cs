using MvvmCross;
using LannoDor.Core.Interfaces;
using LannoDor.Logging;
using System.Net;

namespace LannoDor.Core.Http;

public class CookiesHandler : DelegatingHandler
{
    /// <summary>
    /// The service is resolved on first request, not at construction, so the handler can exist
    /// before the service is registered.
    /// </summary>
    private readonly Lazy<ICookiesAuthenticationService> _cookiesAuthenticationServiceInstance =
        new Lazy<ICookiesAuthenticationService>(() => Mvx.IoCProvider!.Resolve<ICookiesAuthenticationService>());
    private ICookiesAuthenticationService _cookiesAuthenticationService => _cookiesAuthenticationServiceInstance.Value;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Cookies are saved after every call, successful or not; only a retry that throws skips
        // the save.
        var response = await base.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // If the request failed with an Unauthorized response,
        // it could be because the server's authentication cookie has been renewed. In that case, 
        // refresh the authentication (replace the saved cookies with the new ones), and retry the query
        if (!response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.Unauthorized && await _cookiesAuthenticationService.TryRefreshSignIn())
        {
            var logger = Mvx.IoCProvider.Resolve<ILoggerFactory>().GetLogger<CookiesHandler>();
            logger.Warn("Cookie has been updated from another call. Retry current call with new cookie.");
            try
            {
                // Resends the same request message once; the retried response is returned whatever
                // its status.
                response = await base.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Warn("Unable to retry call so continue with the response. " + e.Message);
                // Falls back to the original 401 response without saving cookies.
                return response;
            }
        }

        // save cookie
        await _cookiesAuthenticationService.SaveAuthCookie();
        return response;
    }
}
