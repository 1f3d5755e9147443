/*
 * Holds the filter state for a daily report list: three date bounds plus selectable reporter,
 * reviewer and status options, and decides whether a given report passes them. Changes pass
 * through OnChanged, which rebuilds the removable pill list, raises property changes for the
 * derived count and flags, and, unless told not to, pushes a Unit to subscribers of
 * ObserveChanged. The _isUpdating flag is shared by Update, SetDate, OnOptionChanged and
 * SetSelectedSilently so that batched or silent changes produce one notification at the end
 * instead of one per field or option. Status options are built once in the constructor, while
 * reporter and reviewer options arrive later through SetUsers.
 */
using LannoDor.Client;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels.DailyReports;

public class DailyReportListFilters : MvxNotifyPropertyChanged
{
    private readonly Func<string, string> _localize;
    private readonly Func<DateTime, string> _formatDate;
    private readonly Subject<System.Reactive.Unit> _changed = new();
    /// <summary>
    /// True while a batch or a silent selection runs; SetDate and OnOptionChanged skip OnChanged
    /// while it is set, and it is restored to its previous value so only the outermost Update
    /// notifies.
    /// </summary>
    private bool _isUpdating;
    private DateTime? _dateAfter;
    private DateTime? _dateBefore;
    private DateTime? _exactDate;

    /// <summary>
    /// This order fixes the order of status options and status pills; each name is localized with
    /// the key "ReportStatus_" followed by the enum value.
    /// </summary>
    private static readonly ReportStatus[] FilterableStatuses =
    [
        ReportStatus.Unassigned,
        ReportStatus.InProgress,
        ReportStatus.Completed,
        ReportStatus.InReview,
        ReportStatus.Approved,
    ];

    public ObservableList<DailyReportFilterOptionViewModel> Reporters { get; } = [];
    public ObservableList<DailyReportFilterOptionViewModel> Reviewers { get; } = [];
    public ObservableList<DailyReportFilterOptionViewModel> Statuses { get; } = [];
    public ObservableList<DailyReportFilterPillViewModel> Pills { get; } = [];
    public DateTime? DateAfter
    {
        get => _dateAfter;
        set => SetDate(ref _dateAfter, value, nameof(DateAfter));
    }
    public DateTime? DateBefore
    {
        get => _dateBefore;
        set => SetDate(ref _dateBefore, value, nameof(DateBefore));
    }
    public DateTime? ExactDate
    {
        get => _exactDate;
        set => SetDate(ref _exactDate, value, nameof(ExactDate), isExactDate: true);
    }
    /// <summary>
    /// Each date bound counts once and each selected option once, so DateAfter set plus two
    /// selected reporters gives 3.
    /// </summary>
    public int FiltersCount =>
        (DateAfter.HasValue ? 1 : 0)
        + (DateBefore.HasValue ? 1 : 0)
        + (ExactDate.HasValue ? 1 : 0)
        + SelectedOptions(Reporters).Count()
        + SelectedOptions(Reviewers).Count()
        + SelectedOptions(Statuses).Count();
    public bool HasFilters => FiltersCount > 0;
    public bool IsDateFiltered => DateAfter.HasValue || DateBefore.HasValue || ExactDate.HasValue;
    public bool IsReporterFiltered => SelectedOptions(Reporters).Any();
    public bool IsReviewerFiltered => SelectedOptions(Reviewers).Any();
    public bool IsStatusFiltered => SelectedOptions(Statuses).Any();
    public ICommand ClearAllCommand { get; }
    public ICommand ClearColumnCommand { get; }

    public DailyReportListFilters(Func<string, string> localize, Func<DateTime, string> formatDate)
    {
        _localize = localize;
        _formatDate = formatDate;
        ClearAllCommand = new MvxCommand(ClearAll);
        ClearColumnCommand = new MvxCommand<DailyReportListColumn>(ClearColumn);

        Statuses.AddRange(FilterableStatuses.Select(s =>
            new DailyReportFilterOptionViewModel(
                DailyReportListColumn.Status,
                userId: null,
                status: s,
                name: _localize($"{nameof(ReportStatus)}_{s}"),
                selectedChanged: OnOptionChanged)));
    }

    public IObservable<System.Reactive.Unit> ObserveChanged() => _changed;

    public ObservableList<DailyReportFilterOptionViewModel>? OptionsFor(DailyReportListColumn column) => column switch
    {
        DailyReportListColumn.Reporter => Reporters,
        DailyReportListColumn.Reviewer => Reviewers,
        DailyReportListColumn.Status => Statuses,
        _ => null,
    };

    public void SetUsers(DailyReportListColumn column, IEnumerable<(Guid Id, string Name)> users)
    {
        var options = OptionsFor(column);
        // Status options are fixed at construction, and a column without options gives null, so
        // both cases leave the lists untouched.
        if (options is null || column == DailyReportListColumn.Status)
        {
            return;
        }

        // Selected ids are captured before the list is replaced so the selection survives a
        // refresh; ids missing from the new users are simply dropped.
        var selectedIds = SelectedOptions(options).Select(o => o.UserId).ToHashSet();
        // Duplicate ids keep their first occurrence, and names are sorted case-insensitively in
        // the current culture.
        var newOptions = users
            .Safe()
            .GroupBy(u => u.Id)
            .Select(g => g.First())
            .OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(u => new DailyReportFilterOptionViewModel(
                column,
                userId: u.Id,
                status: null,
                name: u.Name,
                selectedChanged: OnOptionChanged))
            .ToArray();

        // Restored silently so re-selecting does not raise one change per option; the single
        // OnChanged below covers them all.
        foreach (var option in newOptions.Where(o => selectedIds.Contains(o.UserId)))
        {
            SetSelectedSilently(option, true);
        }

        options.ReplaceAll(newOptions);
        // Pills and flags are refreshed, but ObserveChanged subscribers receive nothing for a user
        // list refresh.
        OnChanged(false);
    }

    public bool Matches(DailyReportViewModel dailyReport)
    {
        // Only the calendar date is compared, and the stored bounds are midnight values, so the
        // bounds are inclusive: DateAfter 3 May admits a report dated 3 May at 15:00.
        var reportDate = dailyReport.DateReport.Date;

        if (ExactDate.HasValue && reportDate != ExactDate.Value)
        {
            return false;
        }

        if (DateAfter.HasValue && reportDate < DateAfter.Value)
        {
            return false;
        }

        if (DateBefore.HasValue && reportDate > DateBefore.Value)
        {
            return false;
        }

        // An empty selection in a column means that column does not filter; a report without a
        // reporter or reviewer fails once any user is selected there, because options built by
        // SetUsers always carry an id.
        return MatchesUser(Reporters, dailyReport.Reporter?.UserId)
            && MatchesUser(Reviewers, dailyReport.Reviewer?.UserId)
            && (!IsStatusFiltered || SelectedOptions(Statuses).Any(o => o.Status == dailyReport.Status));
    }

    public void ClearColumn(DailyReportListColumn column)
    {
        // Batched so clearing many options emits one change; when ClearAll calls this, the inner
        // Update sees the outer flag and leaves the notification to ClearAll.
        Update(() =>
        {
            if (column == DailyReportListColumn.Date)
            {
                ClearDate(ref _dateAfter, nameof(DateAfter));
                ClearDate(ref _dateBefore, nameof(DateBefore));
                ClearDate(ref _exactDate, nameof(ExactDate));
            }
            else
            {
                foreach (var option in OptionsFor(column).Safe())
                {
                    option.Selected = false;
                }
            }
        });
    }

    public void ClearAll()
    {
        Update(() =>
        {
            // Covers every column value including Date, and the surrounding Update emits exactly
            // one change for the whole reset.
            foreach (var column in Enum.GetValues<DailyReportListColumn>())
            {
                ClearColumn(column);
            }
        });
    }

    private void SetDate(ref DateTime? field, DateTime? value, string propertyName, bool isExactDate = false)
    {
        // Values are cut to midnight, so setting 5 May 14:00 when 5 May is stored is treated as no
        // change and raises nothing.
        var normalized = value?.Date;
        if (field == normalized)
        {
            return;
        }

        field = normalized;
        RaisePropertyChanged(propertyName);

        // An exact date and a range exclude each other: setting ExactDate clears both bounds,
        // setting either bound clears ExactDate, and setting null clears nothing else.
        if (normalized.HasValue && isExactDate)
        {
            ClearDate(ref _dateAfter, nameof(DateAfter));
            ClearDate(ref _dateBefore, nameof(DateBefore));
        }
        else if (normalized.HasValue)
        {
            ClearDate(ref _exactDate, nameof(ExactDate));
        }

        // Inside Update the notification is deferred to Update's end.
        if (!_isUpdating)
        {
            OnChanged();
        }
    }

    /// <summary>
    /// Raises a property change only when a value is actually removed; it never notifies
    /// ObserveChanged itself.
    /// </summary>
    private void ClearDate(ref DateTime? field, string propertyName)
    {
        if (field.HasValue)
        {
            field = null;
            RaisePropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// The previous flag is restored in finally even if the action throws, but in that case the
    /// exception leaves before OnChanged, so no change is emitted.
    /// </summary>
    private void Update(Action update)
    {
        var wasUpdating = _isUpdating;
        _isUpdating = true;
        try
        {
            update();
        }
        finally
        {
            _isUpdating = wasUpdating;
        }

        if (!wasUpdating)
        {
            OnChanged();
        }
    }

    /// <summary>
    /// Passed to every option as its selection callback; ignored during batches and silent
    /// selection.
    /// </summary>
    private void OnOptionChanged(DailyReportFilterOptionViewModel option)
    {
        if (_isUpdating)
        {
            return;
        }

        OnChanged();
    }

    /// <summary>
    /// Pills and property changes are refreshed even when notify is false; only the observable
    /// emission depends on it.
    /// </summary>
    private void OnChanged(bool notify = true)
    {
        RebuildPills();
        RaisePropertyChanged(nameof(FiltersCount));
        RaisePropertyChanged(nameof(HasFilters));
        RaisePropertyChanged(nameof(IsDateFiltered));
        RaisePropertyChanged(nameof(IsReporterFiltered));
        RaisePropertyChanged(nameof(IsReviewerFiltered));
        RaisePropertyChanged(nameof(IsStatusFiltered));
        if (notify)
        {
            _changed.OnNext(System.Reactive.Unit.Default);
        }
    }

    private void RebuildPills()
    {
        // Pills appear in a fixed order: after, before, exact date, then reporters, reviewers and
        // statuses in their list order.
        var pills = new List<DailyReportFilterPillViewModel>();
        // Removal goes through the property setter, so removing a date pill runs the normal
        // SetDate notification path.
        AddDatePill(pills, DateAfter, "daily_report_filter_date_after", () => DateAfter = null);
        AddDatePill(pills, DateBefore, "daily_report_filter_date_before", () => DateBefore = null);
        AddDatePill(pills, ExactDate, "daily_report_filter_date_exact", () => ExactDate = null);
        AddOptionPills(pills, Reporters, "daily_report_filter_reporter");
        AddOptionPills(pills, Reviewers, "daily_report_filter_reviewer");
        AddOptionPills(pills, Statuses, "daily_report_filter_status");
        Pills.ReplaceAll(pills);
    }

    private void AddDatePill(List<DailyReportFilterPillViewModel> pills, DateTime? date, string prefixKey, Action remove)
    {
        if (!date.HasValue)
        {
            return;
        }

        pills.Add(new DailyReportFilterPillViewModel(
            DailyReportListColumn.Date,
            _localize(prefixKey),
            _formatDate(date.Value),
            remove));
    }

    private void AddOptionPills(
        List<DailyReportFilterPillViewModel> pills,
        IEnumerable<DailyReportFilterOptionViewModel> options,
        string prefixKey)
    {
        foreach (var option in SelectedOptions(options))
        {
            pills.Add(new DailyReportFilterPillViewModel(
                option.Column,
                _localize(prefixKey),
                option.Name,
                remove: () => option.Selected = false));
        }
    }

    private static bool MatchesUser(IEnumerable<DailyReportFilterOptionViewModel> options, Guid? userId)
    {
        var selected = SelectedOptions(options).ToArray();
        // With nothing selected every user id matches, including a null one.
        return selected.None() || selected.Any(o => o.UserId == userId);
    }

    private static IEnumerable<DailyReportFilterOptionViewModel> SelectedOptions(IEnumerable<DailyReportFilterOptionViewModel> options) =>
        options.Safe().Where(o => o.Selected);

    /// <summary>
    /// Unlike Update this never calls OnChanged, so the caller must refresh afterwards, as SetUsers
    /// does after ReplaceAll.
    /// </summary>
    private void SetSelectedSilently(DailyReportFilterOptionViewModel option, bool selected)
    {
        var wasUpdating = _isUpdating;
        _isUpdating = true;
        option.Selected = selected;
        _isUpdating = wasUpdating;
    }
}
