/*
 * Holds a project folder as a SQLite row, indexed on ProjectId and ParentFolderId for lookups by
 * project or by parent. IsDeleted and SearchableText are computed on each read and kept out of
 * both the table and JSON.
 */
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities
{
    public class Folder : IKeyEntity, IActiveEntity, IProjectRelatedEntity, ISearchableItem
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        [Indexed]
        public Guid? ParentFolderId { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public DateTimeOffset LastModified { get; set; }

        /// <summary>
        /// Local: the folder's path from the project root, worked out on the device.
        /// </summary>
        public string FullPath { get; set; }

        public int DocumentCount { get; set; }

        public int NbFiles { get; set; }

        public int NbFolders { get; set; }

        /// <summary>
        /// Always the negation of IsActive, so it needs no column of its own.
        /// </summary>
        [Ignore, JsonIgnore]
        public bool IsDeleted => !IsActive;

        /// <summary>
        /// Only the name is offered, so searches match folders by name alone.
        /// </summary>
        [Ignore, JsonIgnore]
        public string[] SearchableText => new[] { Name };
    }
}
