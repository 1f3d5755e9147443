using LannoDor.Client.Entities;

namespace LannoDor.Client.Interfaces
{
    public interface IAnalyticsServiceClient
    {
        /// <summary>
        /// Records one event for the group (organization) it belongs to.
        /// </summary>
        Task<ServerResult> TrackEvent(Guid analyticsGroupId, AnalyticsTrackEvent eventName, Dictionary<string, string> data = null);
    }
}
