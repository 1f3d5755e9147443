/*
 * Signs users in and out through the server client, keeping the ASP.NET Core Identity auth cookie
 * in a shared CookieContainer and persisting it plus a password hash in the common database. Later
 * runs can then restore the session without a server call (SignInSilent, TryRefreshSignIn) or
 * check credentials offline (SignInOffline). A successful online SignIn stores the hash first and
 * then copies the jar's current auth cookie into one database row keyed "lannodor_COOKIE_HEADERS".
 * SignOut backdates the jar's cookies and deletes that row, so the jar and that row together form
 * the shared session state.
 */
using System.Net;
using SimpleHashing.Net;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;
using Cookie = LannoDor.Database.Entities.Cookie;

namespace LannoDor.Core.Services;

public class CookiesAuthenticationService : ICookiesAuthenticationService
{
    private readonly ILogger _logger;
    private readonly IAppSettings _appSettings;
    /// <summary>
    /// Shared jar: the auth cookie for BaseUrl is read from it when saving and written back into it
    /// when a saved cookie is restored.
    /// </summary>
    private readonly CookieContainer _cookieJar;
    private readonly IAccountService _accountService;
    private readonly IDatabaseService _databaseService;
    private readonly IConnectivityService _connectivityService;
    private readonly CookiesAuthenticationServiceClient _cookiesAuthenticationServiceClient;

    public CookiesAuthenticationService(IAppSettings appSettings, CookieContainer cookieJar,
        IAccountService accountService, IDatabaseService databaseService, IConnectivityService connectivityService, CookiesAuthenticationServiceClient cookiesAuthenticationServiceClient, ILoggerFactory loggerFactory)
    {
        _cookieJar = cookieJar;
        _appSettings = appSettings;
        _accountService = accountService;
        _databaseService = databaseService;
        _connectivityService = connectivityService;
        _cookiesAuthenticationServiceClient = cookiesAuthenticationServiceClient;
        _logger = loggerFactory.GetLogger<CookiesAuthenticationService>();
    }

    public async Task<ServerResult> ChangePassword(string currentPassword, string newPassword)
    {
        var response = await _cookiesAuthenticationServiceClient.ChangePassword(currentPassword, newPassword);

        // The local hash is replaced only after the server accepts the change, so a failed change
        // leaves offline sign-in using the old password; this step expects _accountService.Account
        // to be set.
        if (response.IsSuccessful)
        {
            // Update local db
            await UpdateLocalPassword(_accountService.Account.Email, newPassword);
        }

        return response;
    }

    public async Task RequestForgottenPassword(string email)
    {
         // When offline the request is dropped without any result or error for the caller.
         if(_connectivityService.IsConnected)
         {
            await _cookiesAuthenticationServiceClient.RequestForgottenPassword(email);
         }
    }

    /// <summary>
    ///     Signs in and returns user info. Saves authentication cookie and db password.
    /// </summary>
    public async Task<Account> SignIn(string email, string password)
    {
        var result = await _cookiesAuthenticationServiceClient.SignIn(email, password);
        if (!result.IsSuccessful)
            return null;
        
        // The hash is stored before the cookie. If the jar then holds no live auth cookie,
        // SaveAuthCookie saves nothing, but the hash stays stored.
        await UpdateLocalPassword(email, password);

        await SaveAuthCookie(email);

        return result.Payload;
    }

    /// <summary>
    ///     Sign in with local hash.
    /// </summary>
    public async Task<bool> SignInOffline(string email, string password)
    {
        var commonDb = await _databaseService.GetCommonDatabase();
        var passwordHashRepository = await commonDb.GetRepository<PasswordHash>();
        var hash = await passwordHashRepository.AsQueryable().Where(x => x.Email == email)
            .FirstOrDefaultAsync();
        
        // With no row, or a row with a null hash, offline sign-in fails; no server is consulted
        // here.
        if (hash?.Hash == null)
            return false;
        
        var simpleHash = new SimpleHash();

        return simpleHash.Verify(password, hash.Hash);
    }

    /// <summary>
    ///     Try validating signin via saved login cookies.
    /// </summary>
    public async Task<string> SignInSilent()
    {
        var cookie = await FindSavedAuthCookie();

        // The saved header is put back into the jar under its saved Url without any server check,
        // so the returned email only shows that a stored cookie existed.
        if (cookie != null && !string.IsNullOrEmpty(cookie.CookieHeader))
        {
            _cookieJar.SetCookies(new Uri(cookie.Url, UriKind.Absolute), cookie.CookieHeader);
            return cookie.Email;
        }

        _logger.Info("SignInSilent failed. Unable to find cookie: lannodor_COOKIE_HEADERS");
        return null;
    }
    
    private async Task<Cookie> FindSavedAuthCookie()
    {
        var commonDb = await _databaseService.GetCommonDatabase();
        var cookieRepository = await commonDb.GetRepository<Cookie>();
        return await cookieRepository.Find("lannodor_COOKIE_HEADERS");
    }

    /// <summary>
    ///     Signs out of the app. Deletes the saved auth cookie.
    /// </summary>
    public async Task SignOut()
    {
        if (_connectivityService.IsConnected)
        {
            await _cookiesAuthenticationServiceClient.SignOut();
        }
        
        await DeleteAuthCookie();
    }
    
    /// <summary>
    ///     Called by client when Authentication has error and we want to try refreshing the saved cookie.
    /// </summary>
    public async Task<bool> TryRefreshSignIn()
    {
        var cookie = await FindSavedAuthCookie();

        if (cookie == null)
            return false;

        var currentHeader = GetCookieHeader();
        
        // The saved header is applied only when it differs from what the jar holds now. A second
        // call with an unchanged header returns false, so the caller does not retry with the same
        // cookie.
        if (currentHeader != cookie.CookieHeader)
        {
            _cookieJar.SetCookies(new Uri(cookie.Url, UriKind.Absolute), cookie.CookieHeader);
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Used for storing cookies between app runs
    /// </summary>
    public Task SaveAuthCookie()
    {
        // With no signed-in account there is no email to key the row on, so the method completes
        // without saving.
        if (_accountService.Account is null)
            return Task.CompletedTask;
        
        return SaveAuthCookie(_accountService.Account.Email);
    }

    private async Task SaveAuthCookie(string email)
    {
        var cookieHeader = GetCookieHeader();

        // An empty header means no live Identity cookie; skipping keeps an earlier stored cookie
        // from being overwritten with nothing.
        if (string.IsNullOrEmpty(cookieHeader))
        {
            _logger.Warn("SaveAuthCookie: Cookie header is empty, skipping save for email: " + email);
            return;
        }

        var commonDb = await _databaseService.GetCommonDatabase();
        var cookieRepository = await commonDb.GetRepository<Cookie>();
        
        // There is one row under a fixed name, so signing in with a second email replaces the
        // first email's saved cookie.
        await cookieRepository.InsertOrUpdate(new Cookie
        {
            Name = "lannodor_COOKIE_HEADERS",
            Email = email,
            Url = _appSettings.BaseUrl.AbsoluteUri,
            CookieHeader = cookieHeader
        });
    }

    /// <summary>
    ///     Deletes auth cookie from cookie jar and db.
    /// </summary>
    private async Task DeleteAuthCookie()
    {
        var cookies = _cookieJar.GetCookies(_appSettings.BaseUrl);
                    
        foreach(System.Net.Cookie oldCookie in cookies)
        {
            // A cookie backdated by a day fails both tests in GetCookieHeader: it is not later
            // than now and it is not DateTime.MinValue.
            oldCookie.Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1));
        }
            
        var commonDb = await _databaseService.GetCommonDatabase();
        var cookieRepository = await commonDb.GetRepository<Cookie>();
        await cookieRepository.DeleteByKey("lannodor_COOKIE_HEADERS");
    }
    
    private async Task UpdateLocalPassword(string email, string password)
    {
        var simpleHash = new SimpleHash();
        var commonDb = await _databaseService.GetCommonDatabase();
        var passwordHashRepository = await commonDb.GetRepository<PasswordHash>();
        // InsertOrUpdate keeps one hash per email; SignInOffline checks this value with
        // SimpleHash.Verify.
        await passwordHashRepository.InsertOrUpdate(new PasswordHash
        {
            Email = email,
            Hash = simpleHash.Compute(password)
        });
    }
    
    private string GetCookieHeader()
    {
        var cookies = _cookieJar.GetCookies(_appSettings.BaseUrl);
        
        // An unexpired Identity cookie is preferred; a cookie whose Expires is DateTime.MinValue
        // (no expiry set) is the fallback. For example, with a cookie expiring tomorrow and a
        // MinValue one, the first is chosen; with only an expired one, the result is empty.
        var authCookie = cookies.FirstOrDefault(c => c.Name == ".AspNetCore.Identity.Application" && c.Expires > DateTime.Now) ?? cookies.FirstOrDefault(c => c.Name == ".AspNetCore.Identity.Application" && c.Expires == DateTime.MinValue);

        if (authCookie is null)
            return string.Empty;
        
        // This string form is what gets stored and later passed to SetCookies.
        return authCookie.ToString();
    }
}
