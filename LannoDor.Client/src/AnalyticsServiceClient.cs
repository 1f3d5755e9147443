/*
 * Reports analytics events for a group. TrackEvent posts the event's enum name and its string data
 * as JSON to analytics/{groupId}/events, and the outcome comes back as a ServerResult with no
 * content.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    public class AnalyticsServiceClient : IAnalyticsServiceClient
    {
        private readonly HttpClient _httpClient;

        public AnalyticsServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<ServerResult> TrackEvent(Guid analyticsGroupId, AnalyticsTrackEvent eventName, Dictionary<string, string> data = null)
        {
            // A null data map is replaced by an empty one, so the body always has a Data object.
            // The event is sent by its enum name, for example "OpenProject", not by its number.
            return _httpClient.PostAsJsonAsync($"analytics/{analyticsGroupId}/events", new { Event = eventName.ToString(), Data = data ?? new Dictionary<string, string>() })
                .ToServerResult();
        }
    }
}
