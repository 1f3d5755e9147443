/*
 * The columns shown in a list of daily reports.
 */
namespace LannoDor.Core.Enums.DailyReport
{
	public enum DailyReportListColumn
	{
		Date,
		Reporter,
		Reviewer,
		Status
	}
}
