using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// When a document's layers and annotations were last synced.
    /// </summary>
    public class DocumentLayerSyncInfo : IDocumentRelatedEntity
    {
        [PrimaryKey]
        public Guid DocumentId { get; set; }

        public DateTimeOffset LastSynced { get; set; }
    }
}
