/*
 * A shared document tied to one workflow and naming a DocumentId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.Workflow;

public class WorkflowDocument : Shared.Document, IWorkflowEntity
{
    public Guid DocumentId { get; set; }

    public Guid WorkflowId { get; set; }
}
