using LannoDor.Client.Entities.Stats;
using LannoDor.Client.Extensions;

namespace LannoDor.Client
{
    /// <summary>
    /// The stats service; its HttpClient has the stats address and handler (bearer token).
    /// </summary>
    public class StatsServiceClient
    {
        private readonly HttpClient _httpClient;

        public StatsServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult> AddSessions(List<SessionDTO> sessions)
        {
            return _httpClient.PostAsJsonAsync("sessions", sessions).ToServerResult();
        }
    }
}
