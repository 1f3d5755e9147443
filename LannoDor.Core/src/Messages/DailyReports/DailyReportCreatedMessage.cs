/*
 * Messenger message carrying the id of a daily report, set once by the constructor and read-only
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages.DailyReports
{
    public class DailyReportCreatedMessage : MvxMessage
    {
        public Guid DailyReportId { get; }

        public DailyReportCreatedMessage(object sender, Guid dailyReportId) : base(sender)
        {
            DailyReportId = dailyReportId;
        }
    }
}
