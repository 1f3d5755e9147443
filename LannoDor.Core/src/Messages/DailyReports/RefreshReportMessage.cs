/*
 * Messenger message whose Section starts as DailyReportSection.None and keeps that value unless
 * the publisher assigns another after construction.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Core.Messages.DailyReports
{
    public class RefreshReportMessage : MvxMessage
    {
        public DailyReportSection Section { get; set; } = DailyReportSection.None;

        public RefreshReportMessage(object sender) : base(sender)
        {
        }
    }
}
