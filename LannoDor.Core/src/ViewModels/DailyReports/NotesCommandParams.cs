using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Core.ViewModels.DailyReports
{
    /// <summary>
    /// What the view hands to a show-notes command: the section and entry whose notes to show, and
    /// the tapped view a popover is anchored to.
    /// </summary>
    public class NotesCommandParams
    {
        public DailyReportSection DailyReportSection { get; set; }

        public Guid Id { get; set; }

        public object OriginatingView { get; set; }
    }
}
