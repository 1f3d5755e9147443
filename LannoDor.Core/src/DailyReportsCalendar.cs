/*
 * Fixed paging bounds for the daily reports calendar: six months back, six months ahead, and six
 * items per page.
 */
namespace LannoDor.Core
{
	public static class DailyReportsCalendar
	{
		public static class PageSettings
		{
			public const int PastMonths = 6;
			public const int FutureMonths = 6;
			public const int PageSize = 6;
		}
	}
}
