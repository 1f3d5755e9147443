// Stands for the system browser that the platform opens for OIDC sign-in: it loads the
// authorization server's sign-in page, types in the email and the password that the user gives
// (Credentials), posts it, and hands the redirect back to the app. No password given: the user
// closed the browser (UserCancel).
using System.Net;
using IdentityModel.OidcClient.Browser;

namespace LannoDor.Platform;

public class OidcBrowser : IdentityModel.OidcClient.Browser.IBrowser
{
    /// <summary>What the user types into the sign-in page; the email is prefilled from login_hint when null.</summary>
    public (string? Email, string? Password)? Credentials { get; set; }

    public List<string> Opened { get; } = new();

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        lock (Opened) Opened.Add(options.StartUrl);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
        try
        {
            var page = await http.GetAsync(options.StartUrl, cancellationToken);
            // Sign-out: the end-session page sends the browser back to the app, or just shows it is done.
            if (IsRedirectTo(page, options.EndUrl, out var back)) return Success(back);
            if (!page.IsSuccessStatusCode) return new BrowserResult { ResultType = BrowserResultType.HttpError, Error = page.StatusCode.ToString() };
            if (!IsSignInPage(options.StartUrl)) return new BrowserResult { ResultType = BrowserResultType.Success, Response = options.EndUrl };

            if (Credentials is not { Password: not null } credentials)
            {
                return new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "UserCancel" };
            }
            var query = System.Web.HttpUtility.ParseQueryString(new Uri(options.StartUrl).Query);
            var form = query.AllKeys.Where(k => k is not null).ToDictionary(k => k!, k => query[k] ?? "");
            form["email"] = credentials.Email ?? form.GetValueOrDefault("login_hint", "");
            form["password"] = credentials.Password;
            var signIn = await http.PostAsync(options.StartUrl.Split('?')[0], new FormUrlEncodedContent(form), cancellationToken);
            return IsRedirectTo(signIn, options.EndUrl, out var response)
                ? Success(response)
                : new BrowserResult { ResultType = BrowserResultType.HttpError, Error = signIn.StatusCode.ToString() };
        }
        catch (HttpRequestException e)
        {
            return new BrowserResult { ResultType = BrowserResultType.HttpError, Error = e.Message };
        }
    }

    private static bool IsSignInPage(string url) => url.Contains("/connect/authorize", StringComparison.OrdinalIgnoreCase);

    private static bool IsRedirectTo(HttpResponseMessage response, string endUrl, out string location)
    {
        location = response.Headers.Location?.ToString() ?? "";
        return (int)response.StatusCode is >= 300 and < 400 && location.StartsWith(endUrl, StringComparison.OrdinalIgnoreCase);
    }

    private static BrowserResult Success(string response) => new() { ResultType = BrowserResultType.Success, Response = response };
}
