/*
 * Carries the issue list filters inside an export request so the export covers the same issues.
 * These are a search string, four yes/no restrictions to assigned, created, flagged or completable
 * items, the sort settings, and id lists for statuses, types, locations, categories, priorities,
 * assignees and custom values.
 */
namespace LannoDor.Client.Entities.IssueTracking.Requests;

/// <summary>
/// The issue list filters as the export request carries them.
/// </summary>
public class IssueExportFilters
{
    public string SearchString { get; set; }

    public bool IsAssignedToUserOnly { get; set; }

    public bool IsCreatedByUserOnly { get; set; }

    public bool IsFlaggedOnly { get; set; }

    public bool IsItemsUserCanCompleteOnly { get; set; }

    public IssueSortDirection IssueSortDirection { get; set; }

    public IssueSortMethod IssueSortMethod { get; set; }

    public bool IsGroupedByStatus { get; set; }

    public IssueStatus[] Statuses { get; set; }

    /// <summary>
    /// Elements are nullable, matching the optional TypeId and LocationId of Issue.
    /// </summary>
    public List<Guid?> IssueTypeIds { get; set; }

    public List<Guid?> IssueLocationIds { get; set; }

    public List<Guid> CategoryIds { get; set; }

    public List<Guid> PriorityIds { get; set; }

    public List<Guid> AssigneeIds { get; set; }

    public List<Guid> CustomValueIds { get; set; }

    public DateTimeOffset? DateRecentChangesBefore { get; set; }

    public DateTimeOffset? DateRecentChangesAfter { get; set; }
}
