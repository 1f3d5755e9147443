/*
 * Extends Folder with lists of child folders and documents. It copies name, ids, last-modified
 * time, active flag and document count from an existing folder, and both lists stay null until
 * assigned.
 */
using System.Collections.Generic;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Services.Entities
{
    public class FolderFull : Folder
    {
        public FolderFull(Folder source) : base()
        {
            Name = source.Name;
            Id = source.Id;
            ProjectId = source.ProjectId;
            ParentFolderId = source.ParentFolderId;
            LastModified = source.LastModified;
            IsActive = source.IsActive;
            DocumentCount = source.DocumentCount;
        }
        public List<Folder> Folders { get; set; }
        public List<Document> Documents { get; set; }
    }
}
