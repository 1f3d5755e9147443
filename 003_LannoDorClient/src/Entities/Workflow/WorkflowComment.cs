namespace LannoDor.Client.Entities.Workflow;

public class WorkflowComment
{
}
