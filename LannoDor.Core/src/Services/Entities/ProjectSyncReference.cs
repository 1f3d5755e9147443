/*
 * Groups the sync markers for a project and for each kind of content in it, from folders and
 * documents to plan items and resources.
 */
namespace LannoDor.Core.Services.Entities
{
    using LannoDor.Client.Entities;

    using System.Collections.Generic;

    public class ProjectSyncReference
    {
        public ProjectSync ProjectSync { get; set; }

        public ProjectSync FoldersSync { get; set; }

        public ProjectSync DocumentsSync { get; set; }

        public ProjectSync LayersSync { get; set; }

        public ProjectSync IssuesSync { get; set; }
        
        public ProjectSync DisciplineSync { get; set; }
        
        public ProjectSync PlanItemsSync { get; set; }
        
        public ProjectSync PlanItemResourcesSync { get; set; }
        
        public ProjectSync PlanResourcesSync { get; set; }

        /// <summary>
        /// Builds a new list of five entries on each call, in the order project, folders,
        /// documents, layers, issues. The discipline and plan markers are not included, and a null
        /// marker appears as a null entry.
        /// </summary>
        public List<ProjectSync> ToList() => new List<ProjectSync>
                                             {
                                                 ProjectSync,
                                                 FoldersSync,
                                                 DocumentsSync,
                                                 LayersSync,
                                                 IssuesSync
                                             };
    }
}
