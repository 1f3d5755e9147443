/*
 * Derives from one date the facts a month grid needs: a zero-based MonthIndex (March gives 2), the
 * day count, and the first and last dates via extensions on the time-stripped Date. Name is the
 * full month name formatted with the invariant culture, so it reads "March" whatever the device
 * language.
 */
using LannoDor.Core.Extensions;
using System;
using System.Globalization;

namespace LannoDor.Core.Models.Calendar
{
    public class MonthMetaData
    {
        public int MonthIndex { get; }
        public int DaysInCurrentMonth { get; }
        public DateTimeOffset FirstDayOfMonth { get; }
        public DateTimeOffset LastDayOfMonth { get; }
        public DayOfWeek FirstDayOfWeek => FirstDayOfMonth.DayOfWeek;
        public string Name { get; }

        public MonthMetaData(DateTimeOffset currentDate)
        {
            MonthIndex = currentDate.Month - 1;
            DaysInCurrentMonth = currentDate.Date.GetDaysInMonth();
            FirstDayOfMonth = currentDate.Date.GetFirstDayOfMonth();
            LastDayOfMonth = currentDate.Date.GetLastDayOfMonth();
            Name = currentDate.ToString("MMMM", CultureInfo.InvariantCulture);
        }
    }
}
