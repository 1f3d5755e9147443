/*
 * Places a workflow on a page of a document. Position and Value are kept as strings.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.Workflow;

public class WorkflowPin : Shared.Entity, IWorkflowEntity
{
    public Guid InitialDocumentId { get; set; }

    public int PageNumber { get; set; }

    public string Position { get; set; }

    public string Value { get; set; }

    public Guid WorkflowId { get; set; }
}
