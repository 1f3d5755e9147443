/*
 * Names a position within a project's timeline: start, middle or end.
 */
namespace LannoDor.Core.Enums.DailyReport
{
	public enum ProjectDate
	{
		Start,
		Middle,
		End
	}
}
