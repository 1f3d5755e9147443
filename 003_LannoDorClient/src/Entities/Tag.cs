using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// One tag name on one document.
    /// </summary>
    public class Tag : IProjectRelatedEntity, IDocumentRelatedEntity
    {
        public Tag()
        {
        }

        public Tag(Guid projectId, Guid? folderId, Guid documentId, string name)
        {
            ProjectId = projectId;
            FolderId = folderId;
            DocumentId = documentId;
            Name = name;
        }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        public Guid? FolderId { get; set; }

        [Indexed]
        public Guid DocumentId { get; set; }

        public string Name { get; set; }
    }
}
