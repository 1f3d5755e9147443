/*
 * Platform hooks for OpenID Connect through IdentityModel.OidcClient: login, token refresh and
 * logout, each given the OidcClient and AuthorizationServer. extraLoginParameters is typed object,
 * so its shape is left to the implementation.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using LannoDor.Client.Entities;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IOidcPlatformService
    {
        Task<LoginResult> LoginAsync(OidcClient client, AuthorizationServer authorizationServer, object extraLoginParameters);
        Task<RefreshTokenResult> RefreshTokenAsync(OidcClient oidcClient, AuthorizationServer authorizationServer, string refreshToken);
        Task LogoutAsync(OidcClient oidcClient, AuthorizationServer authorizationServer, string idToken);
    }
}
