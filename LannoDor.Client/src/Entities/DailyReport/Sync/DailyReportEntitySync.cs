using LannoDor.Client.Entities.Sync;

namespace LannoDor.Client.Entities.DailyReport.Sync;

/// <summary>
/// One page of rows of T changed between two row versions.
/// </summary>
public class DailyReportEntitySync<T>
{
    public T[] Entities { get; set; }

    public SyncPageMetadata Metadata { get; set; }
}
