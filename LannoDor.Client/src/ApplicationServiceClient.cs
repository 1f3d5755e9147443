/*
 * Posts an Email object as JSON to application/email through the given HttpClient and returns the
 * outcome as a ServerResult with no content.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    public class ApplicationServiceClient
    {
        private readonly HttpClient _httpClient;

        public ApplicationServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult> SendEmail(Email email)
        {
            return _httpClient.PostAsJsonAsync("application/email", email).ToServerResult();
        }
    }
}
