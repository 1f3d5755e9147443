namespace LannoDor.Client.Entities.IssueTracking.Requests;

/// <summary>
/// What an issue export holds: the filtered issues (or the listed ones), which columns, and how
/// they are grouped and ordered.
/// </summary>
public class IssueExportContentDefinition
{
    public IssueExportFilters Filters { get; set; }

    public List<Guid> IssuesIds { get; set; }

    public List<Guid> ColumnIds { get; set; }

    public IssueExportColumns GroupByColumn { get; set; }

    public IssueExportColumns OrderByColumn { get; set; }

    public bool OrderAscending { get; set; }
}
