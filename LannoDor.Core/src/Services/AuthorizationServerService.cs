using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Database;
using LannoDor.Database.Extensions;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

/// <summary>
/// Service that manages authorization server operations like login, logout, and authorization server configuration.
/// Coordinates between different authentication types (OpenID Connect vs cookies) and handles authorization server state management.
/// </summary>
public class AuthorizationServerService : IAuthorizationServerService
{
    private readonly ILogger _logger;
    private readonly IDeviceInfo _deviceInfo;
    private readonly IAsyncAlert _asyncAlert;
    private readonly IMvxLanguageBinder _mvxLanguageBinder;
    private readonly OidcService _oidcService;
    private readonly AccountService _accountService;
    private readonly IDatabaseService _databaseService;
    private readonly IProjectSyncService _projectSyncService;
    private readonly GlobalSyncService _globalSyncService;
    private readonly IConnectivityService _connectivityService;
    private readonly StatsAuthorizationServiceClient _statsAuthorizationService;
    private readonly ICookiesAuthenticationService _cookiesAuthenticationService;
    private readonly AuthorizationServerServiceClient _authorizationServerServiceClient;
    private readonly IBiometricAuthenticationService _biometricService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Emits once per successful sign-in, before the sync contexts are reset.
    /// </summary>
    private readonly ISubject<Unit> _completingAuthenticationSubject = new Subject<Unit>();
    private readonly Timer _checkIfSessionIsExpiredTimer;

    private static readonly TimeSpan PeriodCheckIfSessionIsExpired = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Initializes a new instance of the AuthorizationServerService class.
    /// </summary>
    /// <param name="deviceInfo">Service for getting device information.</param>
    /// <param name="asyncAlert">Service for showing alert messages to the user.</param>
    /// <param name="mvxLanguageBinder">Service for getting localized text.</param>
    /// <param name="oidcService">Service for OpenID Connect authentication.</param>
    /// <param name="accountService">Service for managing user accounts.</param>
    /// <param name="databaseService">Service for database operations.</param>
    /// <param name="projectSyncService">Service for project synchronization.</param>
    /// <param name="globalSyncService">Service for global data synchronization.</param>
    /// <param name="connectivityService">Service for checking network connectivity.</param>
    /// <param name="statsAuthorizationService">Service for statistics authorization.</param>
    /// <param name="cookiesAuthenticationService">Service for cookie-based authentication.</param>
    /// <param name="authorizationServerServiceClient">Client for authorization server API calls.</param>
    /// <param name="biometricService">Service for biometric authentication.</param>
    /// <param name="notificationService">Service for push notifications.</param>
    /// <param name="loggerFactory">Factory for creating loggers.</param>
    public AuthorizationServerService(
        IDeviceInfo deviceInfo,
        IAsyncAlert asyncAlert,
        IMvxLanguageBinder mvxLanguageBinder,
        OidcService oidcService,
        AccountService accountService,
        IDatabaseService databaseService,
        IProjectSyncService projectSyncService,
        GlobalSyncService globalSyncService,
        IConnectivityService connectivityService,
        StatsAuthorizationServiceClient statsAuthorizationService,
        ICookiesAuthenticationService cookiesAuthenticationService,
        AuthorizationServerServiceClient authorizationServerServiceClient,
        IBiometricAuthenticationService biometricService,
        INotificationService notificationService,
        ILoggerFactory loggerFactory)
    {
        _deviceInfo = deviceInfo;
        _asyncAlert = asyncAlert;
        _mvxLanguageBinder = mvxLanguageBinder;
        _oidcService = oidcService;
        _accountService = accountService;
        _databaseService = databaseService;
        _projectSyncService = projectSyncService;
        _globalSyncService = globalSyncService;
        _connectivityService = connectivityService;
        _statsAuthorizationService = statsAuthorizationService;
        _cookiesAuthenticationService = cookiesAuthenticationService;
        _authorizationServerServiceClient = authorizationServerServiceClient;
        _biometricService = biometricService;
        _notificationService = notificationService;
        _logger = loggerFactory.GetLogger<AuthorizationServerService>();

        // The timer starts one minute after construction, repeats every minute, and lives as long
        // as this service.
        _checkIfSessionIsExpiredTimer = new Timer(_ => CheckIfSessionIsExpired(), null, PeriodCheckIfSessionIsExpired,
            PeriodCheckIfSessionIsExpired);
    }

    /// <summary>
    /// Gets the currently active authorization server.
    /// </summary>
    public AuthorizationServer? CurrentAuthorizationServer { get; private set; }

    /// <summary>
    /// Gets a list of authorization servers that the user can connect to.
    /// </summary>
    /// <param name="email">The user's email address to determine available servers.</param>
    /// <returns>An array of authorization servers, or a default single server if offline.</returns>
    public async Task<AuthorizationServer[]?> GetAuthorizationServers(string email)
    {
        // Offline there is no server list, so a single default server is returned instead of null.
        if (!_connectivityService.IsConnected)
        {
            return [new AuthorizationServer()];
        }

        ServerResult<AuthorizationServer[]> authorizationServerResult = await _authorizationServerServiceClient.GetAuthorizationServers(email, _deviceInfo.ApplicationName);

        if (!authorizationServerResult.IsSuccessful)
        {
            _logger.Error("Unable to get Authorization Server list: " + (authorizationServerResult.Exception?.Message ?? authorizationServerResult.ErrorMessage));
            // Null means the lookup failed, unlike the one-element default returned when offline.
            return null;
        }

        return authorizationServerResult.Payload;
    }

    /// <summary>
    /// Observes when authentication is being completed.
    /// </summary>
    /// <returns>An observable that emits when authentication completes.</returns>
    public IObservable<Unit> ObserveCompletingAuthentication() => _completingAuthenticationSubject;

    #region Login / Logout

    /// <summary>
    /// Signs in a user to the specified authorization server.
    /// </summary>
    /// <param name="authorizationServer">The authorization server to sign in to.</param>
    /// <param name="email">The user's email address.</param>
    /// <param name="password">The user's password (required for cookie authentication).</param>
    /// <returns>True if sign-in was successful, false otherwise.</returns>
    public async Task<bool> SignIn(AuthorizationServer authorizationServer, string email, string? password = null)
    {
        Account? account = null;

        // Cookie sign-in returns the account itself, while the OpenID Connect path leaves account
        // null for the account service to load.
        if (authorizationServer.UsesCookies)
        {
            // Use authentication by cookies
            account = await _cookiesAuthenticationService.SignIn(email, password);
            if (account == null)
            {
                return false;
            }

            // Cookie sign-in only succeeds with a password, so the password is non-null here and
            // is stored for later biometric sign-in.
            _biometricService.SaveBiometricPasswordForUser(email, password!);
        }
        else
        {
            // Use OpenID Connect authentication
            var isSignedIn = await _oidcService.SignIn(authorizationServer, email);
            if (!isSignedIn)
            {
                return false;
            }
        }

        // The server has to be persisted first, because LoadAccount reads
        // CurrentAuthorizationServer.Id.
        await SetCurrentAuthorizationServer(authorizationServer);
        await _accountService.LoadAccount(CurrentAuthorizationServer.Id, account);

        // Only reports success when an account was actually loaded, otherwise it signs out and
        // returns false.
        return await CompleteSignIn(waitForSignOut: true);
    }

    /// <summary>
    /// Signs in a user in offline mode using cached credentials.
    /// </summary>
    /// <param name="authorizationServer">The authorization server to sign in to.</param>
    /// <param name="email">The user's email address.</param>
    /// <param name="password">The user's password.</param>
    /// <returns>True if offline sign-in was successful, false otherwise.</returns>
    public async Task<bool> SignInOffline(AuthorizationServer authorizationServer, string email, string password)
    {
        var isSignedIn = authorizationServer.UsesCookies
            ? await _cookiesAuthenticationService.SignInOffline(email, password)
            : await _oidcService.SignInOffline(authorizationServer);

        if (!isSignedIn)
        {
            return false;
        }

        await SetCurrentAuthorizationServer(authorizationServer);
        await _accountService.LoadCachedAccount(CurrentAuthorizationServer.Id, email);

        return await CompleteSignIn(waitForSignOut: true);
    }

    /// <summary>
    /// Attempts to sign in silently using cached authentication tokens.
    /// </summary>
    /// <returns>True if silent sign-in was successful, false otherwise.</returns>
    public async Task<bool> SignInSilent()
    {
        await LoadCurrentAuthorizationServer();

        if (CurrentAuthorizationServer is null)
        {
            return false;
        }

        // A null or blank email means the cached session could not be restored.
        string? email = CurrentAuthorizationServer.UsesCookies
            ? await _cookiesAuthenticationService.SignInSilent()
            : await _oidcService.SignInSilent(CurrentAuthorizationServer);

        if (string.IsNullOrWhiteSpace(email))
        {
            // Clears the persisted server so the next silent sign-in does not retry a dead
            // session.
            await SetCurrentAuthorizationServer(null);
            return false;
        }

        await _accountService.LoadCachedAccount(CurrentAuthorizationServer.Id, email);

        // Does not wait for the sign-out, so silent start-up is not held up by logout calls.
        return await CompleteSignIn(waitForSignOut: false);
    }

    /// <summary>
    /// Signs out the current user from the authorization server and clears all authentication state.
    /// </summary>
    public async Task SignOut()
    {
        // If no server is set the user counts as already logged out, and only local state is
        // cleared.
        var loggedOut = CurrentAuthorizationServer is null;
        var authorizationServer = CurrentAuthorizationServer;
        if (!loggedOut)
        {
            try
            {
                // The backend unregistration needs a network and a loaded account, and it runs
                // before the session ends.
                if (_connectivityService.IsConnected && _accountService.Account != null)
                {
                    await _notificationService.UnregisterForPlatformNotificationsOnBackend();
                }

                // If logged in with cookies
                if (CurrentAuthorizationServer.UsesCookies)
                {
                    await _cookiesAuthenticationService.SignOut();
                    loggedOut = true;
                }
                else // Oidc logout
                {
                    // A false result means the provider session may still be active, which the
                    // user is warned about below.
                    loggedOut = await _oidcService.SignOut();
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // The persisted server is always cleared, even when sign-out failed.
                await SetCurrentAuthorizationServer(null);
            }
        }

        _statsAuthorizationService.SignOut();
        _accountService.UnloadAccount();

        // The name was captured before clearing, because CurrentAuthorizationServer is null by
        // now.
        if (!loggedOut)
        {
            await _asyncAlert.ShowSystem(
                Localize("logout_session_still_active_title"),
                string.Format(Localize("logout_session_still_active_message"), authorizationServer?.Name),
                Localize("ok"));
        }
    }

    private string Localize(string stringId)
    {
        return _mvxLanguageBinder.GetText(stringId);
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Keeps at most one server and its apps in the database, dropping both tables before writing.
    /// </summary>
    private async Task SetCurrentAuthorizationServer(AuthorizationServer? authorizationServer)
    {
        var commonDb = await _databaseService.GetCommonDatabase();
        var authorizationServerRepository = await commonDb.GetRepository<AuthorizationServer>();
        var appRepository = await commonDb.GetRepository<AuthorizationServerApp>();
        // Both tables are dropped even when the new server is null, so passing null removes every
        // persisted server.
        await authorizationServerRepository.Drop(true);
        await appRepository.Drop(true);

        CurrentAuthorizationServer = authorizationServer;

        if (CurrentAuthorizationServer is not null)
        {
            await authorizationServerRepository.Insert(CurrentAuthorizationServer);

            if (CurrentAuthorizationServer.Apps is { Length: > 0 })
            {
                await appRepository.InsertAll(CurrentAuthorizationServer.Apps);
            }
        }
    }

    private async Task LoadCurrentAuthorizationServer()
    {
        var commonDb = await _databaseService.GetCommonDatabase();
        var authorizationServerRepository = await commonDb.GetRepository<AuthorizationServer>();
        // Only the first row is used, and SetCurrentAuthorizationServer keeps the table at one row
        // or none.
        CurrentAuthorizationServer = (await authorizationServerRepository.List(null)).FirstOrDefault();

        if (CurrentAuthorizationServer is not null)
        {
            var appRepository = await commonDb.GetRepository<AuthorizationServerApp>();
            // Apps are stored in their own table and are joined back by AuthorizationServerId.
            CurrentAuthorizationServer.Apps =
                (await appRepository.List(x => x.AuthorizationServerId == CurrentAuthorizationServer.Id)).ToArray();
        }
    }

    private async Task<bool> CompleteSignIn(bool waitForSignOut = true)
    {
        // A missing account means sign-in failed overall, so any partial session state is torn
        // down.
        if (_accountService.Account is null)
        {
            if (waitForSignOut)
            {
                await SignOut();
            }
            else
            {
                SignOut().FireAndForget();
            }

            return false;
        }

        _completingAuthenticationSubject.OnNext(Unit.Default);

        // Sync contexts are reset before the project list sync so that it runs for the new
        // account.
        await _projectSyncService.ResetSyncContexts();
        await _globalSyncService.ResetSyncContexts();

        // A failed project list sync does not fail the sign-in.
        await _projectSyncService.SyncProjectList(false).Safe();

        return true;
    }

    private async Task CheckIfSessionIsExpired()
    {
        // Only OpenID Connect sessions can expire here, and cookie sessions are never checked.
        if (CurrentAuthorizationServer is not null && !CurrentAuthorizationServer.UsesCookies && await _oidcService.SessionIsExpired())
        {
            _accountService.SetUnauthorizedReceived(true);
        }
    }

    /// <summary>
    /// The saved password comes from biometric storage and can be null if none was saved.
    /// </summary>
    public async Task<bool> SignInWithSavedPassword(AuthorizationServer authorizationServer, string email)
    {
        string? savedPassword = await _biometricService.GetSavedBiometricPasswordForUser(email);
        return await SignIn(authorizationServer, email, savedPassword);
    }

    #endregion
}
