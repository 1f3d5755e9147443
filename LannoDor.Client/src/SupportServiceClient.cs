using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    public class SupportServiceClient
    {
        private readonly HttpClient _httpClient;

        public SupportServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// The storage URL (with its access token) that the user's data may be uploaded to for
        /// support, given the token from the support e-mail.
        /// </summary>
        public Task<ServerResult<string>> GetSupportUploadUrl(string token)
        {
            return _httpClient.GetAsync($"support/upload-url?token={Uri.EscapeDataString(token ?? string.Empty)}").ToServerResult<string>();
        }
    }
}
