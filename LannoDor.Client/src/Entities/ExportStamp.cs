namespace LannoDor.Client.Entities;

/// <summary>
/// A server-side stamp export; callers poll it until Status is Done.
/// </summary>
public class ExportStamp
{
    public Guid Id { get; set; }

    public ExportStatus Status { get; set; }
}

public enum ExportStatus
{
    Pending,
    InProgress,
    Done,
    Failed,
    Fail = Failed,
}
