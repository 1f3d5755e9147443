/*
 * Signs the user in and out against an OpenID Connect authorization server and keeps the resulting
 * tokens in memory and in secure storage. SignIn runs the platform login and stores the tokens,
 * and SignInSilent restores them from storage for the given authority and checks expiry without
 * contacting the server. RefreshTokensAsync replaces the tokens using the refresh token, and
 * SignOut ends the server session when it can. Tokens and AuthorizationServer are the shared
 * state: refresh and logout need the server remembered by a sign-in, and ClearCurrentState resets
 * both together with the stored keys. Refresh and sign-out are serialized by a one-slot semaphore
 * with a ten-second wait.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public class OidcService
{
    /// <summary>
    /// Secure storage keys for the JSON-serialized OidcTokens and, when the refresh token has no
    /// expiry claim, for the first-login time that SessionIsExpired uses.
    /// </summary>
    private static readonly string TokensStoreKey = "oidc-service/current-jwt";
    private static readonly string TimestampStoreKey = "oidc-service/timestamp";
    private static readonly TimeSpan _lockTimeout = TimeSpan.FromSeconds(10.0);

    private readonly IAppSettings _appSettings;
    private readonly IConnectivityService _connectivityService;
    private readonly IOidcPlatformService _oidcPlatformService;
    private readonly ISecureStorageService _secureStorageService;
    private readonly ILogger _logger;

    /// <summary>
    /// One-slot lock shared by SignOut and RefreshTokensAsync; waits give up after _lockTimeout
    /// instead of blocking forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public OidcService(
        IConnectivityService connectivityService,
        IOidcPlatformService oidcPlatformService,
        IAppSettings appSettings,
        ISecureStorageService secureStorageService,
        ILoggerFactory loggerFactory)
    {
        _appSettings = appSettings;
        _connectivityService = connectivityService;
        _oidcPlatformService = oidcPlatformService;
        _secureStorageService = secureStorageService;
        _logger = loggerFactory.GetLogger<OidcService>();
    }

    /// <summary>
    /// ApiToken is whichever token carries the user's email (see SetTokensFromResponse);
    /// SignInSilent reads the email from it.
    /// </summary>
    internal OidcTokens? Tokens { get; private set; }

    /// <summary>
    /// Used for refreshing tokens and logging out.
    /// </summary>
    private AuthorizationServer? AuthorizationServer { get; set; }

    internal async Task<bool> SignIn(AuthorizationServer authorizationServer, string email)
    {
        try
        {
            // PrepareOidcOptions throws when the server has no app, so app below is the same
            // non-null first app.
            var options = PrepareOidcOptions(authorizationServer);
            var app = authorizationServer.Apps?.FirstOrDefault();

            var oidcClient = new OidcClient(options);
            object extraParams = authorizationServer.ResourceScheme != ResourceScheme.None
                ? new
                {
                    login_hint = email,
                    resource = authorizationServer.ResourceScheme == ResourceScheme.Basic
                        ? _appSettings.BaseUrl.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped)
                        : app.ClientId
                }
                : new { login_hint = email };

            LoginResult result = await _oidcPlatformService.LoginAsync(oidcClient, authorizationServer, extraParams);
            if (!result.IsError)
            {
                SetTokensFromResponse(result.AccessToken, result.IdentityToken, result.RefreshToken);
                AuthorizationServer = authorizationServer;

                SaveCurrentState();

                return true;
            }

            // The platform reports a cancelled login with the UserCancel result name, which is not
            // logged as an error.
            if (result.Error != BrowserResultType.UserCancel.ToString())
            {
                _logger.Error(result.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        // Every failure, logged or not, drops both the in-memory and the stored state, so no
        // partial sign-in survives.
        ClearCurrentState();
        return false;
    }

    internal Task<bool> SignInOffline(AuthorizationServer authorizationServer)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Tries to see if there is a logged in user without accessing the server (e.g. does not try to refresh tokens).
    /// </summary>
    /// <returns>The email of the signed in user or null if not logged in.</returns>
    internal async Task<string?> SignInSilent(AuthorizationServer authorizationServer)
    {
        try
        {
            // Tokens stored for a different issuer are ignored, so Tokens is taken from storage
            // only when the stored API token came from this authority.
            await LoadCurrentState(authorizationServer);
            if (Tokens is not null)
            {
                AuthorizationServer = authorizationServer;

                // An expired session falls through to clearing all state and returning null, the
                // same as having no stored tokens.
                if (!await SessionIsExpired())
                {
                    return Tokens.ApiToken.ToJwt().GetEmail();
                }
            }

        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        ClearCurrentState();
        return null;
    }

    /// <summary>
    /// Returns true only when the server-side logout was started. Every path, including lock
    /// timeout, unsupported logout, no connectivity and errors, clears the local state in the
    /// finally block.
    /// </summary>
    internal async Task<bool> SignOut()
    {
        bool lockAcquired = false;
        try
        {
            lockAcquired = await _lock.WaitAsync(_lockTimeout).ConfigureAwait(false);
            if (lockAcquired)
            {
                if (_connectivityService.IsConnected)
                {
                    // Do not try to logout if the authority does not support this
                    if (AuthorizationServer!.Apps.FirstOrDefault()?.SupportsLogout != true)
                    {
                        return false;
                    }

                    var options = PrepareOidcOptions(AuthorizationServer);
                    // The client uses the backchannel handler without taking ownership
                    // (disposeHandler false), so disposing the client leaves the handler in place
                    // for the OidcClient built from the same options.
                    using var discoveryHttpClient = options.BackchannelHandler != null
                        ? new HttpClient(options.BackchannelHandler, false)
                        : new HttpClient();
                    discoveryHttpClient.Timeout = options.BackchannelTimeout;

                    // The discovery document is fetched only to check that the authority publishes
                    // an end-session endpoint; without one, no logout request is made.
                    var discoveryResponse = await discoveryHttpClient.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest
                    {
                        Address = options.Authority,
                        Policy = options.Policy.Discovery
                    });
                    if (!discoveryResponse.IsError && !string.IsNullOrWhiteSpace(discoveryResponse.EndSessionEndpoint))
                    {
                        var client = new OidcClient(options);
                        await _oidcPlatformService.LogoutAsync(client, AuthorizationServer, Tokens?.IdToken);
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        finally
        {
            ClearCurrentState();
            if (lockAcquired)
            {
                _lock.Release();
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false at once on lock timeout or when no refresh token is held; a cancelled wait
    /// throws before the try block. Unlike SignIn, a failed refresh keeps the current tokens.
    /// </summary>
    internal async Task<bool> RefreshTokensAsync(CancellationToken cancellationToken)
    {
        if (await _lock.WaitAsync(_lockTimeout, cancellationToken).ConfigureAwait(false))
        {
            try
            {
                if (string.IsNullOrEmpty(Tokens?.RefreshToken))
                {
                    return false;
                }

                var options = PrepareOidcOptions(AuthorizationServer);
                var oidcClient = new OidcClient(options);
                var app = AuthorizationServer!.Apps?.FirstOrDefault();

                RefreshTokenResult result = await _oidcPlatformService.RefreshTokenAsync(oidcClient, AuthorizationServer, Tokens.RefreshToken)
                    .ConfigureAwait(false);

                if (!result.IsError)
                {
                    // Tokens are replaced and persisted; SaveCurrentState keeps the first-login
                    // timestamp that is already stored.
                    SetTokensFromResponse(result.AccessToken, result.IdentityToken, result.RefreshToken);
                    SaveCurrentState();
                    return true;
                }
                if (result.Error != BrowserResultType.UserCancel.ToString())
                {
                    _logger.Error(result.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _lock.Release();
            }
        }
        return false;
    }

    /// <summary>
    /// When the refresh token is a JWT with an exp claim, that claim alone decides. Otherwise the
    /// stored first-login time is used: no timestamp means expired, and a SessionTimeout of 0 or no
    /// remembered server means not expired. With SessionTimeout 30, a login at time T counts as
    /// expired once now is past T plus 30 days.
    /// </summary>
    internal async Task<bool> SessionIsExpired()
    {
        var now = DateTimeOffset.Now;
        var jwt = Tokens?.RefreshToken.ToJwt();

        if (jwt.HasClaim("exp"))
        {
            return jwt.IsExpired();
        }

        var nowString = await _secureStorageService.GetValue(TimestampStoreKey).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(nowString))
        {
            return true;
        }

        var loginTime = DateTimeOffset.Parse(nowString);

        if (AuthorizationServer is not null && AuthorizationServer.SessionTimeout != 0 &&
            loginTime.AddDays(AuthorizationServer.SessionTimeout) < now)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds client options from the authority, the scopes and the first app only; endpoint
    /// validation during discovery is off, and LoadProfile is false, so no userinfo request is
    /// made.
    /// </summary>
    private OidcClientOptions PrepareOidcOptions(AuthorizationServer authorizationServer)
    {
        var app = authorizationServer.Apps?.FirstOrDefault();

        if (app == null)
        {
            _logger.Error($"No app for Authorization Server '{authorizationServer.Name}'.");
            throw new InvalidOperationException();
        }

        var options = new OidcClientOptions
        {
            Authority = authorizationServer.Authority,
            ClientId = app.ClientId,
            Scope = authorizationServer.Scopes,
            LoadProfile = false,

            Policy = new Policy
            {
                Discovery = new DiscoveryPolicy
                {
                    ValidateEndpoints = false
                },
                RequireAccessTokenHash = app.RequireAccessTokenHash
            }
        };
        return options;
    }

    /// <summary>
    /// The API token is the access token when it carries an email, otherwise the id token; if
    /// neither does, this throws and the caller's failure path clears state. An empty id token in
    /// the response keeps the previous id token, which SignOut later passes to logout.
    /// </summary>
    private void SetTokensFromResponse(string accessToken, string idToken, string refreshToken)
    {
        var apiTokenString =
            accessToken.ToJwt().HasEmail() ? accessToken :
            idToken.ToJwt().HasEmail() ? idToken :
            throw new Exception("No JWT with email found in response");

        Tokens ??= new OidcTokens();
        Tokens.AccessToken = accessToken;
        Tokens.RefreshToken = refreshToken;
        Tokens.ApiToken = apiTokenString;
        if (!string.IsNullOrWhiteSpace(idToken))
        {
            Tokens.IdToken = idToken;
        }
    }

    private async Task SaveCurrentState()
    {
        if (Tokens is not null)
        {
            await _secureStorageService.SetValue(TokensStoreKey, JsonConvert.SerializeObject(Tokens));

            // The timestamp is written once per session, only when the refresh token has no exp
            // claim and no timestamp exists yet, so refreshes do not restart the session clock.
            if (!Tokens.RefreshToken.ToJwt().HasClaim("exp") && 
                !await _secureStorageService.HasKey(TimestampStoreKey))
            {
                // Save timestamp for determining sessionExpiration and remove it on signOut
                await _secureStorageService.SetValue(TimestampStoreKey, DateTimeOffset.Now.ToString());
            }
        }
        else
        {
            // With no tokens, both stored keys are deleted, as in ClearCurrentState.
            _secureStorageService.DeleteKey(TokensStoreKey);
            _secureStorageService.DeleteKey(TimestampStoreKey);
        }
    }

    private async Task LoadCurrentState(AuthorizationServer authorizationServer)
    {
        var serializedTokens = await _secureStorageService.GetValue(TokensStoreKey);
        if (serializedTokens is null)
        {
            return;
        }

        // The stored issuer must equal the authority string exactly; otherwise the stored tokens
        // stay in storage and Tokens is left unchanged.
        var tokens = JsonConvert.DeserializeObject<OidcTokens>(serializedTokens);
        if (tokens.ApiToken.ToJwt().Issuer != authorizationServer.Authority)
        {
            return;
        }

        Tokens = tokens;
    }

    private void ClearCurrentState()
    {
        Tokens = null;
        AuthorizationServer = null;
        _secureStorageService.DeleteKey(TokensStoreKey);
        _secureStorageService.DeleteKey(TimestampStoreKey);
    }
}
