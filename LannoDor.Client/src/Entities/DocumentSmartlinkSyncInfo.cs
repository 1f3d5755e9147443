using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// When a document's smartlinks were last synced, and the row version reached.
    /// </summary>
    public class DocumentSmartlinkSyncInfo : IDocumentRelatedEntity
    {
        [PrimaryKey]
        public Guid DocumentId { get; set; }

        public DateTimeOffset LastSynced { get; set; }

        public byte[] RowVersion { get; set; }
    }
}
