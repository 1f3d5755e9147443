/*
 * Calendar cell with a date and an adjacent-month flag; Number gives the day of month as text, and
 * CompareTo orders by Date, with null sorting first.
 */
using System;

namespace LannoDor.Core.Models.Calendar
{
    public class Day : IComparable<Day>
    {
        public DateTimeOffset Date { get; set; }
        public string Number => $"{Date.Day}";        
        public bool IsLeadingOrTrailing { get; set; }

        public int CompareTo(Day other)
        {
            if (other == null)
                return 1;

            return this.Date.CompareTo(other.Date);
        }
    }
}
