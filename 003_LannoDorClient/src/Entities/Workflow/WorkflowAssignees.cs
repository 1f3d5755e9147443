namespace LannoDor.Client.Entities.Workflow;

public class WorkflowAssignees
{
}
