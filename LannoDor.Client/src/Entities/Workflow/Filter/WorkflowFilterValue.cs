/*
 * One stored filter value, keyed by Id and scoped by project and workflow type. The row carries
 * members for every kind of value at once.
 */
using SQLite;

namespace LannoDor.Client.Entities.Workflow.Filter;

public class WorkflowFilterValue
{
    /// <summary>
    /// Above, Below and ValueId stay null when unset. The enum members cannot be null, so they read
    /// as Select, OverDue and Closed, their zero values.
    /// </summary>
    public decimal? Above { get; set; }

    public string Acronym { get; set; }

    public decimal? Below { get; set; }

    public string BorderColor { get; set; }

    public string Color { get; set; }

    public DateFilters DateFilters { get; set; }

    public DueDateFilters DueDateFilters { get; set; }

    public string Field { get; set; }

    public Guid FieldId { get; set; }

    public WorkflowFilterType FilterType { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsCurrentUser { get; set; }

    public bool IsSwitch { get; set; }

    public bool IsText { get; set; }

    public Guid ProjectId { get; set; }

    public bool Selected { get; set; }

    public string Title { get; set; }

    public Guid? ValueId { get; set; }

    public ProjectWorkflowStatusType WorkflowStatusType { get; set; }

    public Guid WorkflowTypeId { get; set; }
}
