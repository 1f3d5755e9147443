/*
 * A photo in a daily report, linked to it by DailyReportId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportPhoto : Shared.Photo, IDailyReportEntity
{
    public Guid DailyReportId { get; set; }
}
