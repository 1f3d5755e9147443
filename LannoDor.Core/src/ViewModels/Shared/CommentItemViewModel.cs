/*
 * Holds one comment entry (text, timestamp, author name and a solution flag), all set by the
 * constructor and left settable afterwards.
 */
using System;

namespace LannoDor.Core.ViewModels.Shared
{
    public class CommentItemViewModel
    {
        public CommentItemViewModel(string comment, DateTimeOffset date, string username, bool isSolution = false)
        {
            Comment = comment;
            Date = date;
            Username = username;
            IsSolution = isSolution;
        }

        public string Comment { get; set; }

        public DateTimeOffset Date { get; set; }

        public string Username { get; set; }

        public bool IsSolution { get; set; }

        /// <summary>
        /// Converts the offset timestamp to the device's local time zone and drops the time of day,
        /// giving a calendar date for grouping.
        /// </summary>
        public DateTime LocalDate => Date.LocalDateTime.Date;
    }
}
