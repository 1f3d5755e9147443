namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// The state of an issue or task, as the server and Strings know it (IssueStatus_None, _Open,
/// _InProgress, _PendingValidation, _Closed), in the order of its course. Some callers call the
/// states by other names: None is a new issue not sent yet, Open a sent one. Each state is
/// declared before its other names, in rising order, so Enum.GetName (the Strings keys) gives it.
/// </summary>
public enum IssueStatus
{
    None = 0,
    Unsuspecting = None,
    New = None,
    Draft = None,
    Open = 1,
    open = Open,
    Planned = Open,
    Assigned = Open,
    OnHold = Open,
    Audited = Open,
    InProgress = 2,
    Accepted = InProgress,
    Progress = InProgress,
    PendingValidation = 3,
    InValidation = PendingValidation,
    Review = PendingValidation,
    Solved = PendingValidation,
    Completed = PendingValidation,
    Done = PendingValidation,
    Closed = 4,
    Approved = Closed,
    BETWEEN_REFRESHES_LOADING_ITEMS = 5,
}
