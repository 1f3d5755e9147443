using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.Workflow.Filter;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The user's local settings for one project. The filter settings are stored as JSON.
    /// </summary>
    public class ProjectSettings : IProjectRelatedEntity
    {
        [PrimaryKey]
        public Guid ProjectId { get; set; }

        public ProjectSearchSetting SearchSetting { get; set; }

        public bool SyncSearchOnlyLastRevision { get; set; }

        public bool GroupByStatus { get; set; }

        public IssueSortMethod IssueSortMethod { get; set; }

        public IssueSortDirection IssueSortDirection { get; set; }

        private readonly JsonColumn<AnnotationFilterSettings> _annotationFilters = new();
        private readonly JsonColumn<TakeoffFilterSettings> _takeoffFilters = new();
        private readonly JsonColumn<WorkflowPinFilterSettings> _workflowPinFilters = new();

        public string AnnotationFilters { get => _annotationFilters.Json; set => _annotationFilters.Json = value; }

        public string TakeoffFilters { get => _takeoffFilters.Json; set => _takeoffFilters.Json = value; }

        public string WorkflowPinFilters { get => _workflowPinFilters.Json; set => _workflowPinFilters.Json = value; }

        [Ignore]
        public AnnotationFilterSettings AnnotationFilterSettings { get => _annotationFilters.Value; set => _annotationFilters.Value = value; }

        [Ignore]
        public TakeoffFilterSettings TakeoffFilterSettings { get => _takeoffFilters.Value; set => _takeoffFilters.Value = value; }

        [Ignore]
        public WorkflowPinFilterSettings WorkflowPinFilterSettings { get => _workflowPinFilters.Value; set => _workflowPinFilters.Value = value; }
    }

    /// <summary>
    /// How a project's documents are searched: by file name only, or by their text as well
    /// (DocumentText / FilesNamesAndContent keep the text in the search database).
    /// </summary>
    public enum ProjectSearchSetting
    {
        NotSet,
        Disabled,
        Normal,
        Database,
        ContentIndexed,
        DocumentText,
        FilesNamesAndContent,
    }
}
