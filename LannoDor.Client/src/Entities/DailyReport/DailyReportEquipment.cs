/*
 * An equipment line in a daily report: which project equipment, how many units and for how many
 * hours.
 */
using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportEquipment : Shared.Entity, IDailyReportEntity
{
    public Guid DailyReportId { get; set; }

    public double Hours { get; set; }

    public string Notes { get; set; }

    public double Number { get; set; }

    /// <summary>
    /// Optional, so an equipment line need not name an activity.
    /// </summary>
    public Guid? ProjectActivityId { get; set; }

    public Guid ProjectEquipmentId { get; set; }
}
