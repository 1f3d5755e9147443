// Stands for the platform's IOidcPlatformService (on the core's BaseOidcPlatformService): the
// OIDC client is pointed at the browser stand-in below and at the app's redirect URI.
using IdentityModel.OidcClient;
using LannoDor.Client.Entities;
using LannoDor.PlatformIntegrations;

namespace LannoDor.Platform;

public class OidcPlatformService : BaseOidcPlatformService
{
    public const string RedirectUri = "lannodor://oidc/callback";
    public const string PostLogoutRedirectUri = "lannodor://oidc/signedout";

    public OidcPlatformService(OidcBrowser browser)
    {
        Browser = browser;
    }

    public OidcBrowser Browser { get; }

    protected override void PrepareOidcClientOptions(OidcClientOptions options, AuthorizationServer authorizationServer)
    {
        options.Browser = Browser;
        options.RedirectUri = RedirectUri;
        options.PostLogoutRedirectUri = PostLogoutRedirectUri;
    }
}
