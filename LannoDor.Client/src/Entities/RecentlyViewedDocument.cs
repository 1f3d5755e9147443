/*
 * Records when a document was last viewed; DocumentId is the key, so each document keeps one row.
 */
using SQLite;

namespace LannoDor.Client.Entities
{
    public class RecentlyViewedDocument : IProjectRelatedEntity, IDocumentRelatedEntity
    {
        [PrimaryKey]
        public Guid DocumentId { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        public DateTimeOffset DateViewed { get; set; }
    }
}
