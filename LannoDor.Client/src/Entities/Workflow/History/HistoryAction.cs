namespace LannoDor.Client.Entities.Workflow.History;

/// <summary>
/// What a workflow history entry did to its field. The callers name each of the three in
/// several ways.
/// </summary>
public enum HistoryAction
{
    Added,
    Updated,
    Removed,
    Created = Added,
    Modified = Updated,
    Edit = Updated,
}
