/*
 * A stored filter field, keyed by Id and scoped by ProjectId and WorkflowTypeId. Order gives its
 * position and Selected its state.
 */
using SQLite;

namespace LannoDor.Client.Entities.Workflow.Filter;

public class WorkflowFilterField
{
    public string Field { get; set; }

    public WorkflowFilterType FilterType { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public int Order { get; set; }

    public Guid ProjectId { get; set; }

    public bool Selected { get; set; }

    public string Title { get; set; }

    public Guid WorkflowTypeId { get; set; }
}
