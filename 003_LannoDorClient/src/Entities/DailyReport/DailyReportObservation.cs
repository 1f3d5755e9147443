namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportObservation
{
}
