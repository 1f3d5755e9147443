/*
 * A shared comment tied to one workflow by WorkflowId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.Workflow;

public class WorkflowComment : Shared.Comment, IWorkflowEntity
{
    public Guid WorkflowId { get; set; }
}
