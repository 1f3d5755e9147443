/*
 * A tag row joins one name to one document in a project. FolderId may be null. The two plain Guids
 * are indexed, for lookups by project or by document.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// One tag name on one document.
    /// </summary>
    public class Tag : IKeyEntity, IProjectRelatedEntity, IDocumentRelatedEntity
    {
        public Tag()
        {
        }

        /// <summary>
        /// Each tag built through this constructor gets a new random Id. The empty constructor
        /// leaves Id as Guid.Empty until it is set.
        /// </summary>
        public Tag(Guid projectId, Guid? folderId, Guid documentId, string name)
        {
            Id = Guid.NewGuid();
            ProjectId = projectId;
            FolderId = folderId;
            DocumentId = documentId;
            Name = name;
        }

        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        public Guid? FolderId { get; set; }

        [Indexed]
        public Guid DocumentId { get; set; }

        public string Name { get; set; }
    }
}
