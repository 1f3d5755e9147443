namespace LannoDor.Client.Entities.Workflow;

public class WorkflowStatus
{
}
