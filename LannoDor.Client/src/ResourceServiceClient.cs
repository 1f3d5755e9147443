using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// The app's shared resources, under resources/.
    /// </summary>
    public class ResourceServiceClient
    {
        private readonly HttpClient _httpClient;

        public ResourceServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// A token to read the shared resources in storage, or null when the server sends none.
        /// </summary>
        public async Task<string> GetSharedAccessSignatureForRead()
        {
            var result = await _httpClient.GetAsync("resources/sas").ToServerResult<string>();
            return result.IsSuccessful ? result.Payload : null;
        }

        public Task<ServerResult<Timezone[]>> GetTimezones(string language)
        {
            return _httpClient.GetAsync($"resources/timezones?language={Uri.EscapeDataString(language ?? string.Empty)}").ToServerResult<Timezone[]>();
        }

        public Task<ServerResult<AppConfig>> GetAppConfig()
        {
            return _httpClient.GetAsync("resources/app-config").ToServerResult<AppConfig>();
        }

        public Task<ServerResult<IssuePriority[]>> GetIssuePriorities(string language)
        {
            return _httpClient.GetAsync($"resources/issue-priorities?language={Uri.EscapeDataString(language ?? string.Empty)}").ToServerResult<IssuePriority[]>();
        }

        /// <summary>
        /// The default stamps every user may put on a document.
        /// </summary>
        public Task<ServerResult<Stamp[]>> GetStamps()
        {
            return _httpClient.GetAsync("resources/stamps").ToServerResult<Stamp[]>();
        }
    }
}
