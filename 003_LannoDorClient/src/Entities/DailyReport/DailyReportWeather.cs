namespace LannoDor.Client.Entities.DailyReport;

public class DailyReportWeather
{
}
