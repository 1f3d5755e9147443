/*
 * Base for the daily-report groups. It adds the "none" visibility and state flags, which
 * subclasses override with values computed from the report, and a toggle command.
 */
using System.Windows.Input;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Enums.DailyReport;

namespace LannoDor.Core.ViewModels.DailyReports.Groups
{
    public class GroupViewModel : BaseGroupViewModel<DailyReportGroup, DailyReportSection>
    {
        public virtual bool IsNoneVisible { get; set; }

        public virtual bool IsNone { get; }

        public ICommand ToggleIsNoneCommand { get; set; }

        public GroupViewModel(DailyReportGroup type) : base(type)
        {
        }
    }
}
