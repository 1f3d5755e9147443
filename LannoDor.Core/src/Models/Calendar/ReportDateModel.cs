/*
 * Holds a report date and optional start and end dates, which are null when no range is given.
 */
using System;

namespace LannoDor.Core.Models.Calendar
{
    public class ReportDateModel
    {
        public DateTimeOffset ReportDate { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
    }
}
