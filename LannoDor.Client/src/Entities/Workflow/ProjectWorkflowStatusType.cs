/*
 * Status categories. Closed is the zero default value.
 */
namespace LannoDor.Client.Entities.Workflow;

public enum ProjectWorkflowStatusType
{
    Closed,
    Draft,
    InReview,
    OnAction,
    Open,
    Void,
}
