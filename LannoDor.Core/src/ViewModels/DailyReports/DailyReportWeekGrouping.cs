/*
 * Splits daily reports into Monday-based weeks, orders the weeks and the reports inside each week
 * by date, ascending or descending, and builds one group per week with a title formatted by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports;

public static class DailyReportWeekGrouping
{
	public static DateTime WeekStart(DateTime date)
	{
		// DayOfWeek counts Sunday as 0, so adding 6 mod 7 gives the days since Monday: Monday
		// gives 0 and Sunday gives 6, which steps a Sunday back to the Monday before it.
		var diff = ((int)date.DayOfWeek + 6) % 7;
		return date.Date.AddDays(-diff);
	}

	public static List<DailyReportWeekGroupViewModel> Group(
		IEnumerable<DailyReportViewModel> dailyReports,
		bool sortDescending,
		Func<DateTime, DateTime, string> formatTitle
	)
	{
		// Null input gives an empty list, and a null formatTitle leaves every title null.
		var grouped = (dailyReports ?? Enumerable.Empty<DailyReportViewModel>())
			.GroupBy(dr => WeekStart(dr.DateReport.Date));

		grouped = sortDescending
			? grouped.OrderByDescending(g => g.Key)
			: grouped.OrderBy(g => g.Key);

		return grouped
			.Select(g =>
				new DailyReportWeekGroupViewModel(g.Key, formatTitle?.Invoke(g.Key, g.Key.AddDays(6)), Order(g, sortDescending))
			)
			.ToList();
	}

	public static IEnumerable<DailyReportViewModel> Order(IEnumerable<DailyReportViewModel> dailyReports, bool sortDescending)
	{
		var sorted = sortDescending
			? dailyReports.OrderByDescending(dr => dr.DateReport.Date)
			: dailyReports.OrderBy(dr => dr.DateReport.Date);

		// Reports on the same day are ordered by ascending status value, even when dates are
		// descending.
		return sorted
			.ThenBy(dr => (int)dr.Status);
	}
}
