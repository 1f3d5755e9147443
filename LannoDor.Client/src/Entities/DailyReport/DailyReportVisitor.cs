/*
 * A visitor entry in a daily report. Arrival and Departure are nullable, so either time may be
 * missing.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportVisitor : Shared.Entity, IDailyReportEntity
{
    public DateTimeOffset? Arrival { get; set; }

    public Guid DailyReportId { get; set; }

    public DateTimeOffset? Departure { get; set; }

    public string Name { get; set; }

    public string Notes { get; set; }
}
