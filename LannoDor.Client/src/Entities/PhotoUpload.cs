using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A photo waiting to be uploaded to a project's storage.
    /// </summary>
    public class PhotoUpload : IProjectRelatedEntity
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        public Guid ProjectId { get; set; }

        public DateTimeOffset DateAdded { get; set; }

        public int RetryCount { get; set; }
    }
}
