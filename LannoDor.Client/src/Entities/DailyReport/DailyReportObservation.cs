/*
 * A titled observation in a daily report, tied to it by DailyReportId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportObservation : Shared.Entity, IDailyReportEntity
{
    public Guid DailyReportId { get; set; }

    public string Notes { get; set; }

    public string Title { get; set; }
}
