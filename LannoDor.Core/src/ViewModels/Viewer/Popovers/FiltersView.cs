/*
 * Names each filter view page, grouped by prefix into annotation, issue, takeoff and workflow pin
 * pages, with hide toggles mixed in. Values are implicit and sequential from Annotation at 0, so
 * Takeoffs is 12 and WorkflowPinClosedDate is 31, and inserting a member shifts every later number
 * wherever values are stored as integers.
 */
namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public enum FiltersView
    {
        Annotation,
        Issue,
        IssueGeneral,
        IssueCategory,
        IssueList,
        IssueAssignee,
        IssueStatus,
        IssuePriority,
        IssueLocation,
        IssueCustomField,
        IssueRecentChanges,
        HideAllIssues,
        Takeoffs,
        HideAllTakeoffAnnotations,
        HideAllTakeoffs,
        TakeoffTemplates,
        TakeoffLabelName,
        TakeoffLabelValue,
        TakeoffTagName,
        TakeoffTagValue,
        WorkflowPin,
        WorkflowPinWorkflowTypes,
        WorkflowPinStatusTypes,
        WorkflowPinStatuses,
        WorkflowPinAssignees,
        WorkflowPinDueDate,
        WorkflowPinDisciplines,
        WorkflowPinRaisedBy,
        WorkflowPinCostImpact,
        WorkflowPinScheduleImpact,
        WorkflowPinOpenedDate,
        WorkflowPinClosedDate,
    }
}
