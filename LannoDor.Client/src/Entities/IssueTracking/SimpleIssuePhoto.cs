namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A photo named by id, with its description, as the issue calls send it.
/// </summary>
public class SimpleIssuePhoto
{
    public Guid PhotoId { get; set; }

    public string Description { get; set; }

    public DateTimeOffset? Timestamp { get; set; }
}
