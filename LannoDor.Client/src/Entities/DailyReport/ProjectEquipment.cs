/*
 * Named project equipment that DailyReportEquipment points at through ProjectEquipmentId.
 */
namespace LannoDor.Client.Entities.DailyReport;

public class ProjectEquipment : Shared.Entity
{
    public DateTimeOffset? LastUsedDate { get; set; }

    public string Name { get; set; }
}
