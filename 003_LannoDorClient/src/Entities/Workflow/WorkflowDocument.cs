namespace LannoDor.Client.Entities.Workflow;

public class WorkflowDocument
{
}
