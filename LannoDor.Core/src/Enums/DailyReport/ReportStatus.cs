/*
 * Status values for a daily report, with None first at ordinal zero.
 */
namespace LannoDor.Core.Enums.DailyReport
{
	public enum ReportStatus
	{
		None,
		Unassigned,
		InProgress,
		Completed,
		InReview,
		Approved
	}
}
