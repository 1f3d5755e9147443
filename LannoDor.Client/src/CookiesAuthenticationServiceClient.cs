using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// E-mail and password sign-in, under auth/. A successful sign-in answers with the account and
    /// sets the session cookie, which the HttpClient's cookie container keeps.
    /// </summary>
    public class CookiesAuthenticationServiceClient
    {
        private readonly HttpClient _httpClient;

        public CookiesAuthenticationServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult<Account>> SignIn(string email, string password)
        {
            return _httpClient.PostAsJsonAsync("auth/signin", new SignInRequest(email, password)).ToServerResult<Account>();
        }

        public Task<ServerResult> SignOut()
        {
            return _httpClient.PostAsync("auth/sign-out", null).ToServerResult();
        }

        public Task<ServerResult> ChangePassword(string currentPassword, string newPassword)
        {
            return _httpClient.PostAsJsonAsync("auth/change-password", new ChangePasswordRequest(currentPassword, newPassword)).ToServerResult();
        }

        public Task<ServerResult> RequestForgottenPassword(string email)
        {
            return _httpClient.PostAsJsonAsync("auth/forgotten-password", new { Email = email }).ToServerResult();
        }
    }
}
