using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// Where the sync of one kind of data of a project (or of the project list) stands.
    /// </summary>
    public class ProjectSync
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        /// <summary>
        /// Null for syncs of the project list.
        /// </summary>
        [Indexed]
        public Guid? ProjectId { get; set; }

        public ProjectSyncType ProjectSyncType { get; set; }

        /// <summary>
        /// The row version the last sync reached (row-version syncs).
        /// </summary>
        public byte[] RowVersion { get; set; }

        /// <summary>
        /// The server time of the last sync (date-based syncs).
        /// </summary>
        public DateTimeOffset? ModifiedSince { get; set; }

        public DateTimeOffset? LastSuccessfullSync { get; set; }
    }
}
