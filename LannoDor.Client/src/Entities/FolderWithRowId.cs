using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A Folder with the rowid of its row; it maps onto the Folder table, so it can be written back
    /// as a Folder.
    /// </summary>
    [Table(nameof(Folder))]
    public class FolderWithRowId : Folder, IEntityWithRowId<Folder>
    {
        public long RowId { get; set; }
    }
}
