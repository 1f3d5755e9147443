/*
 * One delivery entry in a daily report, tied to it by DailyReportId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportDelivery : Shared.Entity, IDailyReportEntity
{
    public string Content { get; set; }

    public Guid DailyReportId { get; set; }

    public string From { get; set; }

    public string Notes { get; set; }

    /// <summary>
    /// Nullable, so a delivery can be saved with no time.
    /// </summary>
    public DateTimeOffset? Time { get; set; }

    public string TrackingNumber { get; set; }
}
