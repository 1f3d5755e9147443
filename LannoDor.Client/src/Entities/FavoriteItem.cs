/*
 * Stores one folder or document of a favorite as a SQLite row, indexed on ProjectId and FavoriteId
 * for lookup. ItemId names the folder or document, and Type says which, using the nested ItemType
 * rather than the namespace-level one.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A folder or document in a favorite.
    /// </summary>
    public class FavoriteItem : IKeyEntity, IProjectRelatedEntity, ISynchronizableEntity
    {
        public enum ItemType
        {
            Folder,
            Document,
        }

        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        [Indexed]
        public Guid FavoriteId { get; set; }

        public Guid ItemId { get; set; }

        public ItemType Type { get; set; }

        public DateTimeOffset ModifiedOn { get; set; }

        public bool IsActive { get; set; }

        public bool IsDirty { get; set; }
    }
}
