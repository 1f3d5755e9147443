namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// The state of an issue. A few states go by two names in the callers.
/// </summary>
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
    Planned,
    Progress,
    Review,
    Solved,
    Unsuspecting,
    Completed,
    Done,
    Audited,
    open = Open,
    PendingValidation = InValidation,
}
