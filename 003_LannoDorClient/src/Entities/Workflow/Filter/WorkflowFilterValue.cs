namespace LannoDor.Client.Entities.Workflow.Filter;

public class WorkflowFilterValue
{
}
