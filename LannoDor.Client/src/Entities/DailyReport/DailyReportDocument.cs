/*
 * Links a project document to a daily report through ProjectDocumentId and DailyReportId.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportDocument : Shared.Document, IDailyReportEntity
{
    public Guid DailyReportId { get; set; }

    public Guid ProjectDocumentId { get; set; }
}
