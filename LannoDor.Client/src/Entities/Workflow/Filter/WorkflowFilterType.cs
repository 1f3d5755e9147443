namespace LannoDor.Client.Entities.Workflow.Filter;

/// <summary>
/// What a workflow filter field filters on. Stored with the filter fields and values.
/// </summary>
public enum WorkflowFilterType
{
    Bool,
    Status,
    StatusType,
    Priority,
    Discipline,
    Assignees,
    RaisedBy,
    DueDate,
    Opened,
    Closed,
    CostImpact,
    ScheduleImpact,
    WorkflowType,
    User,
    Reviewer,
    ExecutorUser,
    HistoryItemCreatedByUser,
    HistoryItemField,
    Sites,
    Attachment,
    ConsultantPill,
    ContractorPill,
    SelectedUsersForAssistantFilter,
    DueDays,
    Progress,

    // The filter screens name some filters in more than one way; these are the same values.
    Statuses = Status,
    State = StatusType,
    DatesClosure = StatusType,
    Disciplines = Discipline,
    Assignee = Assignees,
    AssignedUsersAndGroups = Assignees,
    Creator = RaisedBy,
    DueDates = DueDate,
    OpenedDate = Opened,
    DatesOpened = Opened,
    ClosedDate = Closed,
    DatesClosed = Closed,
    CostIncrease = CostImpact,
    Currency = CostImpact,
    ScheduleIncrease = ScheduleImpact,
    Schedule = ScheduleImpact,
}
