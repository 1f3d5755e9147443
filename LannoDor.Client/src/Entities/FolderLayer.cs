using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A layer set on a folder (FolderId null for the project root), repeated on the folder's
    /// documents.
    /// </summary>
    public class FolderLayer : IKeyEntity, IActiveEntity, IProjectRelatedEntity
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        public Guid? FolderId { get; set; }

        public string Name { get; set; }

        public LayerPermission Permission { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Local: whether the user shows the folder layer.
        /// </summary>
        public bool IsVisible { get; set; } = true;
    }
}
