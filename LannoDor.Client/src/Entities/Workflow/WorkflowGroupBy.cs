/*
 * Groupings for a workflow list. None is the zero default.
 */
namespace LannoDor.Client.Entities.Workflow;

public enum WorkflowGroupBy
{
    None,
    CreatedBy,
    Priority,
    Status,
    StatusCategoryAndStatus,
    WorkflowStatus,
}
