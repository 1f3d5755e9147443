using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.ViewModels;
using System;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.DailyReports.Sections
{
    /// <summary>
    /// General contract for all Daily Reports Sections Items
    /// </summary>
    public interface ISectionItemViewModel
    {
        DailyReportSection Type { get; }
        Guid Id { get; }
        string Title { get; }
        ICommand DeleteCommand { get; }
        public bool IsSelected { get; set; }
    }
}
