namespace LannoDor.Client.Entities.Workflow.History;

/// <summary>
/// The status a history entry records, as it stood when the entry was made.
/// </summary>
public class HistoryStatus
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Color { get; set; }

    public string BorderColor { get; set; }
}
