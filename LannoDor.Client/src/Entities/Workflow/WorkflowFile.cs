/*
 * A shared file tied to one workflow by WorkflowId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.Workflow;

public class WorkflowFile : Shared.File, IWorkflowEntity
{
    public Guid WorkflowId { get; set; }
}
