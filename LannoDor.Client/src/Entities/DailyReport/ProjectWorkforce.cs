/*
 * A named project workforce that DailyReportWorkforce points at through ProjectWorkforceId.
 */
namespace LannoDor.Client.Entities.DailyReport;

public class ProjectWorkforce : Shared.Entity
{
    public DateTimeOffset? LastUsedDate { get; set; }

    public string Name { get; set; }
}
