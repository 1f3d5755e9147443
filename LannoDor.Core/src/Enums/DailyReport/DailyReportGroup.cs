/*
 * The sections that group a daily report's content, from weather to comments.
 */
namespace LannoDor.Core.Enums.DailyReport
{
	public enum DailyReportGroup
	{
		Weather,
		Resources,
		Events,
		RelatedItems,
		Observations,
		Comments
	}
}
