/*
 * Builds the day cells for one calendar month: the month's own days plus, optionally, leading and
 * trailing days from the neighbouring months that fill the first and last weeks into full
 * Sunday-to-Saturday rows. MonthMetaData supplies the first and last dates and the day count. Each
 * Day's date is converted with ToTimeZone into the given zone, or the local zone when none is
 * passed. AllDays concatenates the leading, month and trailing lists in that order, and
 * AllDaysCount sums their sizes.
 */
using LannoDor.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Models.Calendar
{
    public class CalendarMonth
    {
        public MonthMetaData MetaData { get; }
        public List<Day> Days { get; set; } = new List<Day>();
        public List<Day> LeadingDays { get; set; } = new List<Day>();
        public List<Day> TrailingDays { get; set; } = new List<Day>();
        public int AllDaysCount => Days.Count + LeadingDays.Count + TrailingDays.Count;
        public IEnumerable<Day> AllDays => LeadingDays.Concat(Days).Concat(TrailingDays);

        /// <summary>
        /// Constructor allows for months to be generated either with or without overflow days visible (days leading and trailing the current month).
        /// </summary>
        public CalendarMonth(DateTimeOffset currentDate, bool addLeadingDays = true, bool addTrailingDays = true, TimeZoneInfo timeZoneInfo = null)
        {
            // With no zone passed, the local zone is looked up again by its own id, so every date
            // below is converted into a TimeZoneInfo instance.
            timeZoneInfo = timeZoneInfo ?? TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id);
            MetaData = new MonthMetaData(currentDate);

            DateTimeOffset firstDayOfMonth = MetaData.FirstDayOfMonth;
            DateTimeOffset lastDayOfMonth = MetaData.LastDayOfMonth;
            int firstDayOfWeekIndex = (int)firstDayOfMonth.DayOfWeek;
            int lastDayOfWeekIndex = (int)lastDayOfMonth.DayOfWeek;
            int daysInThisMonth = MetaData.DaysInCurrentMonth;

            if (addLeadingDays)
            {
                // DayOfWeek numbers Sunday as 0, so this adds one day for each weekday before the
                // first; for a month starting on Wednesday (3), offsets -3, -2 and -1 give Sunday
                // to Tuesday, and a Sunday start adds none.
                for (int i = 0; i < firstDayOfWeekIndex; i++)
                {
                    Day overflowDay = new Day
                    {
                        Date = firstDayOfMonth.AddDays(-firstDayOfWeekIndex + i).ToTimeZone(timeZoneInfo),
                        IsLeadingOrTrailing = true
                    };

                    LeadingDays.Add(overflowDay);
                }
            }

            // Month days are built from the year and month of currentDate, not from
            // FirstDayOfMonth; DateTimeOffset gives the unspecified-kind DateTime the local offset
            // before conversion.
            for (int i = 1; i <= daysInThisMonth; i++)
            {
                Day day = new Day
                {
                    Date = new DateTimeOffset(new DateTime(currentDate.Year, currentDate.Month, i)).ToTimeZone(timeZoneInfo)
                };

                Days.Add(day);

            }

            if (addTrailingDays)
            {
                // Fills the week out to Saturday (6); for a month ending on Thursday (4), i runs 5
                // and 6, adding one and two days, and a Saturday end adds none.
                for (int i = lastDayOfWeekIndex + 1; i < 7; i++)
                {
                    Day overflowDay = new Day
                    {
                        Date = lastDayOfMonth.AddDays(i - lastDayOfWeekIndex).ToTimeZone(timeZoneInfo),
                        IsLeadingOrTrailing = true
                    };

                    TrailingDays.Add(overflowDay);
                }
            }
        }
    }
}
