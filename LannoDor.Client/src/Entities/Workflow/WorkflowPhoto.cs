/*
 * A shared photo tied to one workflow by WorkflowId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.Workflow;

public class WorkflowPhoto : Shared.Photo, IWorkflowEntity
{
    public Guid WorkflowId { get; set; }
}
