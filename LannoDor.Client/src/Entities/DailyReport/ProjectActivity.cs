/*
 * A named project activity that report lines point at through ProjectActivityId.
 */
namespace LannoDor.Client.Entities.DailyReport;

public class ProjectActivity : Shared.Entity
{
    public DateTimeOffset? LastUsedDate { get; set; }

    public string Name { get; set; }
}
