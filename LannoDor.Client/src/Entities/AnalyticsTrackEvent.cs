namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The events the app reports to the analytics service.
    /// </summary>
    public enum AnalyticsTrackEvent
    {
        OpenProject,
        AgentMessageFeedback,
    }
}
