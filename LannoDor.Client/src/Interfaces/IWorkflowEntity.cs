/*
 * Exposes the Guid of the workflow an implementing entity belongs to.
 */
namespace LannoDor.Client.Interfaces
{
    public interface IWorkflowEntity
    {
        System.Guid WorkflowId { get; }
    }
}
