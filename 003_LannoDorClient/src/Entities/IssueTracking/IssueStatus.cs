namespace LannoDor.Client.Entities.IssueTracking;

public enum IssueStatus
{
    None,
    Accepted,
    Approved,
    Assigned,
    BETWEEN_REFRESHES_LOADING_ITEMS,
    Closed,
    Draft,
    InProgress,
    InValidation,
    New,
    OnHold,
    Open,
    PendingValidation,
    Planned,
    Progress,
    Review,
    Solved,
    Unsuspecting,
    open,
    Completed,
    Done,
    Audited,
}
