/*
 * Date helpers for time-zone shifts and month bounds. ToTimezone moves a value by the hour gap
 * between the zone's base offset and the device's current offset. It adds one more hour when the
 * device is in daylight saving now and the zone supports it, and FromTimezone applies the opposite
 * shift. ToTimeZone instead pins the date at midnight to the zone's own offset, and the month
 * helpers build their dates from DaysInMonth.
 */
using LannoDor.Client.Entities;
using System;

namespace LannoDor.Core.Extensions
{
    public static class DateTimeExtensions
    {
        [Obsolete]
        public static DateTimeOffset ToTimezone(this DateTimeOffset dateTime, Timezone timezone)
        {
            // Example: zone base +2, device now at +1 and no daylight saving gives 2 - 1 = 1, so
            // the value moves forward one hour.
            var timezoneOffsetDifference = timezone.BaseUtcOffsetHours - DateTimeOffset.Now.Offset.TotalHours;
            var timezoneDaylightSavings = DateTime.Now.IsDaylightSavingTime() && timezone.SupportsDaylightSavingTime ? 1 : 0;

            return dateTime.AddHours(timezoneOffsetDifference + timezoneDaylightSavings);
        }

        public static DateTimeOffset ToTimeZone(this DateTimeOffset dateTimeOffset, TimeZoneInfo timeZoneInfo)
        {
            // Only the date part of the value's own clock time is kept, so the time of day becomes
            // midnight.
            return new DateTimeOffset(dateTimeOffset.Date, timeZoneInfo.GetUtcOffset(dateTimeOffset.Date));
        }

        public static DateTime FromTimezone(this DateTime dateTime, Timezone timezone)
        {
            var timezoneOffsetDifference = DateTimeOffset.Now.Offset.TotalHours - timezone.BaseUtcOffsetHours;
            var timezoneDaylightSavings = DateTime.Now.IsDaylightSavingTime() && timezone.SupportsDaylightSavingTime ? 1 : 0;

            return dateTime.AddHours(timezoneOffsetDifference - timezoneDaylightSavings);
        }

        public static DateTimeOffset ToLocalEndOfDay(this DateTimeOffset datetime)
        {
            // Takes midnight after the value's local date and subtracts one second, giving
            // 23:59:59 on that local date.
            return datetime.LocalDateTime.Date.AddDays(1).AddSeconds(-1);
        }

        public static int GetDaysInMonth(this DateTime date)
        {
            return DateTime.DaysInMonth(date.Year, date.Month);
        }

        public static DateTime GetFirstDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1);
        }

        public static DateTime GetLastDayOfMonth(this DateTime date)
        {
            return new(date.Year, date.Month, GetDaysInMonth(date));
        }
    }
}
