namespace LannoDor.Client.Entities.Workflow.History;

public class WorkflowHistory
{
}
