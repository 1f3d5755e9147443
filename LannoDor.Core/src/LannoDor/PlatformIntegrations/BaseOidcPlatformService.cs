/*
 * Wraps an IdentityModel OidcClient for login, token refresh and logout against a given
 * AuthorizationServer. Each of the three calls first runs PrepareOidcClientOptions to set the
 * client's options for that server, then delegates to the matching OidcClient method. The base
 * PrepareOidcClientOptions throws, so a derived platform class has to override it before any of
 * these calls can work.
 */
using System;
using System.Threading.Tasks;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using LannoDor.Client.Entities;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.PlatformIntegrations
{
    public class BaseOidcPlatformService : IOidcPlatformService
    {
        public virtual Task<LoginResult>? LoginAsync(OidcClient oidcClient, AuthorizationServer authorizationServer, object extraLoginParameters)
        {
            PrepareOidcClientOptions(oidcClient.Options, authorizationServer);
            // A null extraLoginParameters sends no extra front-channel parameters; otherwise
            // Parameters.FromObject builds them from the given object.
            return oidcClient.LoginAsync(new LoginRequest()
            {
                FrontChannelExtraParameters = extraLoginParameters == null ? null : Parameters.FromObject(extraLoginParameters),
            });
        }

        public virtual Task<RefreshTokenResult>? RefreshTokenAsync(OidcClient oidcClient, AuthorizationServer authorizationServer, string? refreshToken)
        {
            PrepareOidcClientOptions(oidcClient.Options, authorizationServer);
            return oidcClient.RefreshTokenAsync(refreshToken, null);
        }

        public virtual Task LogoutAsync(OidcClient oidcClient, AuthorizationServer authorizationServer, string idToken)
        {
            PrepareOidcClientOptions(oidcClient.Options, authorizationServer);
            // The id token goes in as the hint for the server's end-session request.
            return oidcClient.LogoutAsync(new LogoutRequest()
            {
                IdTokenHint = idToken
            });
        }

        /// <summary>
        /// Derived classes override this for their platform, since the base version throws on every
        /// call.
        /// </summary>
        protected virtual void PrepareOidcClientOptions(OidcClientOptions options, AuthorizationServer authorizationServer)
        {
            throw new NotImplementedException("must be implemented");
        }
    }
}
