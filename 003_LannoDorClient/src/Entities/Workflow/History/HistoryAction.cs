namespace LannoDor.Client.Entities.Workflow.History;

public enum HistoryAction
{
    Added,
    Created,
    Edit,
    Modified,
    Removed,
    Updated,
}
