/*
 * Holds a user's annotation and issue filter choices as plain settable properties; the class
 * itself applies no filtering.
 */
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The annotation and issue filters a user set in a project; kept in ProjectSettings.
    /// </summary>
    public class AnnotationFilterSettings
    {
        /// <summary>
        /// The three hide flags are independent booleans; nothing here keeps them mutually
        /// exclusive.
        /// </summary>
        public bool HideAll { get; set; }

        public bool HideAllExceptMine { get; set; }

        public bool HideAllIssues { get; set; }

        /// <summary>
        /// Each filter array is null until assigned, not empty.
        /// </summary>
        public IssueGeneral[] SelectedIssueGeneralFilters { get; set; }

        public Guid[] SelectedIssueCategories { get; set; }

        public Guid[] SelectedIssueLists { get; set; }

        public Guid[] SelectedIssueLocations { get; set; }

        public IssueStatus[] SelectedIssueStatus { get; set; }

        public Guid[] SelectedIssuePriorities { get; set; }

        public Guid[] SelectedIssueCustomValues { get; set; }

        public Guid[] SelectedIssueAssignees { get; set; }

        /// <summary>
        /// Nullable, so an unset choice is told apart from every IssueRecentChange value.
        /// </summary>
        public IssueRecentChange? SelectedIssueRecentChange { get; set; }
    }
}
