using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LannoDor.Settings;

namespace LannoDor.Core.Http;

/// <summary>
/// Forwards the user's ".AspNetCore.Identity.Application" cookie as an
/// "X-Chattoken" header on every request.
/// Cookie value is sourced from the shared CookieContainer for the app's base URL;
/// an unexpired cookie is preferred over a session cookie.
/// </summary>
public class AgentCookieForwardingHandler : System.Net.Http.DelegatingHandler
{
    private readonly CookieContainer _cookieContainer;
    private readonly IAppSettings _appSettings;

    public AgentCookieForwardingHandler(CookieContainer cookieContainer, IAppSettings appSettings)
    {
        _cookieContainer = cookieContainer;
        _appSettings = appSettings;
    }

    protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(
        System.Net.Http.HttpRequestMessage request,
        System.Threading.CancellationToken cancellationToken)
    {
        // Only cookies matching BaseUrl are read, so a service on another host still gets the
        // header, but from this app's sign-in cookie.
        var cookies = _cookieContainer.GetCookies(_appSettings.BaseUrl);
        // A session cookie has Expires == DateTime.MinValue, so it never passes the first test and
        // is used only when no unexpired persistent cookie exists.
        var authCookie = cookies.FirstOrDefault(c =>
            c.Name == ".AspNetCore.Identity.Application" && c.Expires > System.DateTime.Now)
            ?? cookies.FirstOrDefault(c =>
                c.Name == ".AspNetCore.Identity.Application" && c.Expires == System.DateTime.MinValue);

        if (authCookie != null)
        {
            // Cookie.ToString() yields "name=value", not the bare value; TryAdd skips validation
            // and does not overwrite an existing header.
            request.Headers.TryAddWithoutValidation("X-Chattoken", authCookie.ToString());
        }

        return base.SendAsync(request, cancellationToken);
    }
}
