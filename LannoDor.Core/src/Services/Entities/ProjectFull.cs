/*
 * Extends a project with lists of its folders and documents. It is built by copying fields from an
 * existing Project.
 */
namespace LannoDor.Core.Services.Entities
{
    using LannoDor.Client.Entities;
    using System.Collections.Generic;

    public class ProjectFull : Project
    {
        /// <summary>
        /// Copies only the fields listed here from source. Folders and Documents stay null until
        /// they are set, and a null source throws NullReferenceException on the first read.
        /// </summary>
        public ProjectFull(Project source)
        {
            Name = source.Name;
            Id = source.Id;
            LastModified = source.LastModified;
            ProjectRole = source.ProjectRole;

            IsActive = source.IsActive;
            SerializedDocumentOrderPatterns = source.SerializedDocumentOrderPatterns;
            DisablePublicDefaultLayer = source.DisablePublicDefaultLayer;
            OrganizationId = source.OrganizationId;

            StartDate = source.StartDate;
            EndDate = source.EndDate;
        }

        public List<Folder> Folders { get; set; }

        public List<Document> Documents { get; set; }
    }
}
