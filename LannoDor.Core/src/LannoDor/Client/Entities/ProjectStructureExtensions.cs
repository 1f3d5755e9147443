/*
 * Reports whether a ProjectStructure carries any content by checking its eight entity collections,
 * each passed through Safe() before Any().
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Client.Entities
{
    public static class ProjectStructureExtensions
    {
        public static bool HasChanges(this ProjectStructure structure)
        {
            // The result is true as soon as one collection has an element, so an all-empty
            // structure means nothing to apply.
            return (structure.Documents.Safe().Any() || structure.Folders.Safe().Any() || structure.Projects.Safe().Any()
                     || structure.Organizations.Safe().Any()
                     || structure.Versions.Safe().Any() || structure.Issues.Safe().Any() || structure.IssueCategories.Safe().Any() || structure.IssueTypes.Safe().Any());
        }
    }
}
