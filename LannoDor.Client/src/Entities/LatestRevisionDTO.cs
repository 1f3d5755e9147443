namespace LannoDor.Client.Entities
{
    /// <summary>
    /// Which document is the latest revision of a document's revision set.
    /// </summary>
    public class LatestRevisionDTO
    {
        public Guid DocumentId { get; set; }

        public string DocumentRevisionName { get; set; }

        public DateTimeOffset VersionDate { get; set; }
    }
}
