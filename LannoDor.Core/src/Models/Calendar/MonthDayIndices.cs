/*
 * Plain settable holder of several index values and a date for one day; nothing here computes or
 * checks them.
 */
using System;

namespace LannoDor.Core.Models.Calendar
{
    public class MonthDayIndices
    {
        public int Index { get; set; }
        public int DayOfYear { get; set; }
        public int MonthIndex { get; set; }
        public int DayOfMonthIndex { get; set; }
        public DateTime Date { get; set; }
    }
}
