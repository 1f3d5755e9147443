using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    public class AuthorizationServerServiceClient
    {
        private readonly HttpClient _httpClient;

        public AuthorizationServerServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// The servers the user with this e-mail may sign in through, with the apps registered for
        /// this application.
        /// </summary>
        public Task<ServerResult<AuthorizationServer[]>> GetAuthorizationServers(string email, string applicationName)
        {
            return _httpClient.GetAsync($"authorization-servers?email={Uri.EscapeDataString(email ?? string.Empty)}&application={Uri.EscapeDataString(applicationName ?? string.Empty)}")
                .ToServerResult<AuthorizationServer[]>();
        }
    }
}
