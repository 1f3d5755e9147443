namespace LannoDor.Client.Entities.DailyReport;

public class ProjectEquipment
{
}
