using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A Document with the rowid of its row; it maps onto the Document table, so it can be written back
    /// as a Document.
    /// </summary>
    [Table(nameof(Document))]
    public class DocumentWithRowId : Document, IEntityWithRowId<Document>
    {
        public long RowId { get; set; }
    }
}
