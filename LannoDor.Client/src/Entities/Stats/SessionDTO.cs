namespace LannoDor.Client.Entities.Stats
{
    /// <summary>
    /// A usage session of a document, project or module, as sent to the stats service.
    /// </summary>
    public class SessionDTO
    {
        public Guid Id { get; set; }

        public Guid ElementId { get; set; }

        public ElementType ElementType { get; set; }

        public Guid ProjectId { get; set; }

        public Guid OrganizationId { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset? EndTime { get; set; }

        public DateTimeOffset UpdatedOn { get; set; }

        public int Duration { get; set; }

        public Platform Platform { get; set; }
    }

    public enum Platform
    {
        iOS,
        Android,
        WPF,
    }
}
