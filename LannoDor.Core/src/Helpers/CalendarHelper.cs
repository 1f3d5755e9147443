/*
 * Yields one CalendarMonth per month from startMonth to endMonth. Both bounds are cut to midnight
 * in their own offset and re-expressed in the chosen time zone, which defaults to the local zone.
 * Only the first month can carry leading days and only the last can carry trailing days.
 */
using LannoDor.Core.Extensions;
using LannoDor.Core.Models.Calendar;
using System;
using System.Collections.Generic;

namespace LannoDor.Core.Helpers;

public static class CalendarHelper
{
    public static IEnumerable<CalendarMonth> GetMonths(
        DateTimeOffset startMonth,
        DateTimeOffset endMonth,
        bool skipLeadingDays = false,
        bool skipTrailingDays = false,
        TimeZoneInfo? timeZoneInfo = default)
    {
        timeZoneInfo ??= TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id);

        startMonth = new DateTimeOffset(startMonth.DateTime.Date, startMonth.Offset);
        endMonth = new DateTimeOffset(endMonth.DateTime.Date, endMonth.Offset);

        startMonth = startMonth.ToTimeZone(timeZoneInfo);
        endMonth = endMonth.ToTimeZone(timeZoneInfo);

        var dt = startMonth;

        // Each step adds one month to the date part, so the day of month can shrink: starting Jan
        // 31 gives Feb 28, then Mar 28. The trailing flag is set only when dt equals endMonth
        // exactly.
        while (dt <= endMonth)
        {
            yield return new CalendarMonth(dt, !skipLeadingDays && dt == startMonth, !skipTrailingDays && dt == endMonth, null);

            dt = dt.Date.AddMonths(1);
            dt = dt.ToTimeZone(timeZoneInfo);
        }
    }
}
