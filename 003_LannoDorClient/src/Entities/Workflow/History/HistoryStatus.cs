namespace LannoDor.Client.Entities.Workflow.History;

public enum HistoryStatus
{
}
