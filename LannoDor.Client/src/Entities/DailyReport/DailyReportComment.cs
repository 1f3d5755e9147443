/*
 * A comment on a daily report, linked to it by DailyReportId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportComment : Shared.Comment, IDailyReportEntity
{
    public Guid DailyReportId { get; set; }
}
