/*
 * Represents one selectable option in a daily report list filter. It is tied to a column and
 * carries an optional user id or report status. It reports to the supplied callback only when
 * Selected really changes.
 */
using System;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Enums.DailyReport;

namespace LannoDor.Core.ViewModels.DailyReports.Entities;

public class DailyReportFilterOptionViewModel : MvxNotifyPropertyChanged
{
    private readonly Action<DailyReportFilterOptionViewModel> _selectedChanged;
    private bool _selected;

    public DailyReportListColumn Column { get; }
    public Guid? UserId { get; }
    public ReportStatus? Status { get; }
    public string Name { get; }
    public bool Selected
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value))
            {
                // Not invoked when the same value is assigned again, so toggling twice invokes it
                // twice but setting true twice invokes it once.
                _selectedChanged?.Invoke(this);
            }
        }
    }
    public ICommand ToggleCommand { get; }

    public DailyReportFilterOptionViewModel(DailyReportListColumn column, Guid? userId, ReportStatus? status, string name,
        Action<DailyReportFilterOptionViewModel> selectedChanged)
    {
        Column = column;
        UserId = userId;
        Status = status;
        Name = name;
        _selectedChanged = selectedChanged;
        // Toggling goes through the Selected setter, so it also triggers the callback.
        ToggleCommand = new MvxCommand(() => Selected = !Selected);
    }
}
