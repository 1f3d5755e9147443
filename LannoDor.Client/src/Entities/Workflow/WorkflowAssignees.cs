/*
 * Pairs one workflow id with the ids of assigned project users.
 */
namespace LannoDor.Client.Entities.Workflow;

public class WorkflowAssignees
{
    public Guid[] ProjectUserIds { get; set; }

    public Guid ProjectWorkflowId { get; set; }
}
