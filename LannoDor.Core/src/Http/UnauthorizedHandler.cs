/*
 * Flags the account service whenever a 401 comes back from anything other than a sign-in endpoint.
 * Every response is passed through unchanged.
 */
using MvvmCross;
using LannoDor.Core.Interfaces;
using System.Net;

namespace LannoDor.Core.Http;

public class UnauthorizedHandler : DelegatingHandler
{
    /// <summary>
    /// The service is resolved from the MvvmCross container on first use, not when the handler is
    /// built.
    /// </summary>
    private readonly Lazy<IAccountService> _accountServiceInstance =
        new Lazy<IAccountService>(() => Mvx.IoCProvider!.Resolve<IAccountService>());
    private IAccountService _accountService => _accountServiceInstance.Value;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // If the server returns an Unauthorized response,
        // leverage this to set a flag, if user was signed in it means signin has expired
        if (!response.IsSuccessStatusCode &&
            response.StatusCode == HttpStatusCode.Unauthorized &&
            !IsAuthenticationEndpoint(request.RequestUri))
        {
            _accountService.SetUnauthorizedReceived(true);
        }
        return response;
    }

    private static bool IsAuthenticationEndpoint(Uri? requestUri)
    {
        // A request with no URI counts as non-authentication, so its 401 still sets the flag.
        if (requestUri == null) return false;
        // After trailing slashes are trimmed, both /api/signin and /api/SignIn/ match, and
        // AbsolutePath leaves out any query string.
        var absolutePath = requestUri.AbsolutePath.TrimEnd('/');
        return absolutePath.EndsWith("/signin", StringComparison.OrdinalIgnoreCase);
    }
}
