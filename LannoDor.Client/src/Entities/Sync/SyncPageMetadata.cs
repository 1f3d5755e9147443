namespace LannoDor.Client.Entities.Sync;

/// <summary>
/// Where one page of a daily report, workflow or takeoff sync leaves off: the row version the next
/// page starts at, and whether this page was the last.
/// </summary>
public class SyncPageMetadata
{
    public byte[] NextRowVersion { get; set; }

    public bool IsSyncCompleted { get; set; }
}
