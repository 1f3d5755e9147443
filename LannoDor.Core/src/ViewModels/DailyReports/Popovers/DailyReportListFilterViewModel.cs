/*
 * Drives the filter popover for one column of the daily report list. The column comes from the
 * "filterColumn" navigation parameter, and the filter state itself is owned by the calling list
 * view model's Filters. Date shows a date filter; every other column shows the option list that
 * Filters provides for that column.
 */
using System.Windows.Input;
using Models.Navigation;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Popovers;

public class DailyReportListFilterViewModel : BaseViewModel, IHasCallingViewModel<DailyReportListViewModel>
{
    private DailyReportListViewModel _callingViewModel;
    private DailyReportListColumn _column;

    public DailyReportListViewModel CallingViewModel
    {
        get => _callingViewModel;
        set
        {
            if (SetProperty(ref _callingViewModel, value))
            {
                // Filters and Options are computed from the calling view model, so a change to it
                // raises notifications for both.
                RaisePropertyChanged(nameof(Filters));
                RaisePropertyChanged(nameof(Options));
            }
        }
    }

    public DailyReportListColumn Column
    {
        get => _column;
        // Title, the two filter-kind flags and Options all depend on Column, so each change raises
        // notifications for all four.
        private set
        {
            if (SetProperty(ref _column, value))
            {
                RaisePropertyChanged(nameof(Title));
                RaisePropertyChanged(nameof(IsDateFilter));
                RaisePropertyChanged(nameof(IsOptionsFilter));
                RaisePropertyChanged(nameof(Options));
            }
        }
    }

    public DailyReportListFilters Filters => CallingViewModel?.Filters;

    /// <summary>
    /// This is null until both CallingViewModel and its Filters are available.
    /// </summary>
    public ObservableList<DailyReportFilterOptionViewModel> Options => Filters?.OptionsFor(Column);

    public bool IsDateFilter => Column == DailyReportListColumn.Date;

    public bool IsOptionsFilter => !IsDateFilter;

    /// <summary>
    /// The default branch covers Date and any value not listed.
    /// </summary>
    public string Title => Column switch
    {
        DailyReportListColumn.Reporter => Localize("daily_report_filter_reporter"),
        DailyReportListColumn.Reviewer => Localize("daily_report_filter_reviewer"),
        DailyReportListColumn.Status => Localize("daily_report_filter_status"),
        _ => Localize("daily_report_filter_date")
    };

    public ICommand ClearCommand { get; private set; }

    public ICommand CloseCommand { get; private set; }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        var column = parameter.Get("filterColumn");
        // A missing or unparseable parameter falls back to the Date column.
        Column = System.Enum.TryParse<DailyReportListColumn>(column, out var result)
            ? result
            : DailyReportListColumn.Date;
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        // Only this popover's column is cleared. If no filters are available, nothing happens.
        ClearCommand = CommandFactory.CreateCommand(() => { Filters?.ClearColumn(Column); });
        CloseCommand = CommandFactory.CreateCommand(() => Close());
    }
}
