/*
 * Messenger message naming a daily report section; ShouldFocus defaults to false when omitted, and
 * both values are read-only once the constructor sets them.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Core.Messages
{
    public class DailyReportScrollToMessage : MvxMessage
    {
        public DailyReportSection Section { get; }
        public bool ShouldFocus { get; }

        public DailyReportScrollToMessage(object sender, DailyReportSection section, bool shouldFocus = false) : base(sender)
        {
            Section = section;
            ShouldFocus = shouldFocus;
        }
    }
}
