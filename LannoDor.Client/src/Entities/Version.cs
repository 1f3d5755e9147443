using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A version set: the documents uploaded together under one name and date.
    /// </summary>
    public class Version : IKeyEntity, IActiveEntity, IProjectRelatedEntity
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        public string Name { get; set; }

        public DateTimeOffset Date { get; set; }

        public bool IsActive { get; set; } = true;

        public bool IsHidden { get; set; }
    }
}
