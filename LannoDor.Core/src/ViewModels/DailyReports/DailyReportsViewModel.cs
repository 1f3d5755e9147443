/*
 * Drives a project's daily-report calendar screen: it builds a scrollable range of calendar days
 * around a focused date, marks each day with counts and status flags from the loaded daily
 * reports, and lists the reports for the selected day. Initialize must run first, in a fixed
 * order: project role, then project dates and time zone, then the calendar, then the reports,
 * because day items are flagged against ProjectStart, ProjectEnd and Today when they are built.
 * Later calls extend CalendarItems by six-month pages, never duplicating a day, and refresh report
 * data when the view reappears or a report-created message arrives.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Base;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Comparers;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Messages.DailyReports;
using LannoDor.Core.Models.Calendar;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModels.DailyReports.Modals;
using LannoDor.Core.ViewModelsContext;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.DailyReports;

public class DailyReportsViewModel : BaseBrowseViewModel
{
    private ObservableList<CalendarItemViewModel> _calendarItems = new();
    private DailyReportViewModel[] _dailyReports;
    /// <summary>
    /// Starts at local midnight; FocusDay replaces it once the calendar exists, and FocusedDayIndex
    /// is derived from it.
    /// </summary>
    private DateTimeOffset _focusedDate = DateTimeOffset.Now.Date;
    private bool _hasLoaded;
    private int? _focusedDayIndex;
    private DateTimeOffset _selectedDate = DateTimeOffset.Now.Date;
    private bool _canAddDailyReport;
    private bool _isProjectStartSelected;
    private bool _isProjectEndSelected;
    /// <summary>
    /// Holds the one-shot DateUpdateMessage subscription made when the date picker opens; FocusDate
    /// disposes it after the first date arrives.
    /// </summary>
    private IDisposable _selectDateToken = null!;
    private readonly IProjectService _projectService;
    private readonly IDailyReportService _dailyReportService;
    private readonly IContextManager _contextManager;
    /// <summary>
    /// Every date comparison in this class goes through ToTimeZone with this zone, so calendar
    /// days, project bounds and Today line up.
    /// </summary>
    private TimeZoneInfo _timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id);

    public DailyReportViewModel[] DailyReports
    {
        get => _dailyReports;
        set
        {
            if (SetProperty(ref _dailyReports, value))
            {
                RaisePropertyChanged(nameof(HasDailyReports));
                RaisePropertyChanged(nameof(IsEmptyStateVisible));
            }
        }
    }

    public bool HasDailyReports => !DailyReports.None();

    /// <summary>
    /// Stays false until Initialize finishes, so the empty state is not shown while reports are
    /// still loading.
    /// </summary>
    public bool IsEmptyStateVisible => _hasLoaded && !HasDailyReports;
    public DateTimeOffset ProjectStart { get; private set; }
    public DateTimeOffset ProjectEnd { get; private set; }
    public DateTimeOffset Today { get; private set; }

    public ICommand CreateNewDailyReportCommand { get; private set; } = null!;
    public ICommand ShowDatePickerCommand { get; private set; } = null!;
    public ICommand SelectDailyReportCommand { get; private set; } = null!;
    public ICommand FocusDayCommand { get; private set; } = null!;
    public ICommand FocusTodayCommand { get; private set; } = null!;
    public ICommand SelectionChangedCommand { get; private set; } = null!;

    public ObservableList<CalendarItemViewModel> CalendarItems
    {
        get => _calendarItems;
        set => SetProperty(ref _calendarItems, value);
    }

    public DateTimeOffset FocusedDate
    {
        get => _focusedDate;
        set => SetProperty(ref _focusedDate, value);
    }

    public int? FocusedDayIndex
    {
        // Computed on each read from FocusedDate and the current CalendarItems, so FocusDay raises
        // the change by hand after moving the focus.
        get => GetFocusedDayIndex();
        set => SetProperty(ref _focusedDayIndex, value);
    }

    public DateTimeOffset SelectedDate
    {
        get => _selectedDate;
        set => SetProperty(ref _selectedDate, value);
    }

    public bool CanAddDailyReport
    {
        get => _canAddDailyReport;
        set => SetProperty(ref _canAddDailyReport, value);
    }

    public bool IsProjectStartSelected
    {
        get => _isProjectStartSelected;
        set => SetProperty(ref _isProjectStartSelected, value);
    }

    public bool IsProjectEndSelected
    {
        get => _isProjectEndSelected;
        set => SetProperty(ref _isProjectEndSelected, value);
    }

    /// <summary>
    /// Only the setter matters: the view binds a stream of page increments, which is throttled to
    /// 0.3 seconds so that rapid scroll signals give one LoadPage call per pause.
    /// </summary>
    public IObservable<int> ObserveLoadPage
    {
        get => Observable.Empty<int>();
        set => Observe(value
                .Throttle(TimeSpan.FromSeconds(0.3)), increment =>
            LoadPage(increment).FireAndForget()
        );
    }

    #region Constructor

    public DailyReportsViewModel(IProjectService projectService, IDailyReportService dailyReportService,
        IContextManager contextManager, IProjectBrowseService projectBrowseService)
        : base(projectBrowseService)
    {
        _projectService = projectService;
        _dailyReportService = dailyReportService;
        _contextManager = contextManager;
    }

    #endregion

    #region Initialization

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);

        // The first appearance is covered by Initialize; later appearances resync so edits made on
        // other screens show on return.
        if (isFirstTime == false)
        {
            RefreshDailyReports().FireAndForget();
        }
    }

    public override async Task Initialize()
    {
        using (Progress())
        {
            await base.Initialize();

            // Read before the calendar loads so the create action's state is known as soon as the
            // progress indicator ends.
            CanAddDailyReport = (await _projectService.GetProjectRole(ProjectId)).CanAddDailyReport();

            // Must come before LoadCalendar, because LoadMonths stamps each new day with
            // IsProjectStart, IsProjectEnd, IsHighlighted and Enabled from these values.
            await GetProjectDatesAndTimezone();

            // clearIfNeeded is false since the list is empty at this point; the first window spans
            // six months either side of Today.
            await LoadCalendar(Today, false);

            FocusDay(Today);

            // skipCleanup is true because every day item was just created and has no stale report
            // data to clear.
            await RefreshDailyReports(true);
        }

        _hasLoaded = true;
        RaisePropertyChanged(nameof(IsEmptyStateVisible));

        // Subscribed after the first load so a created report is merged into an already-built
        // calendar.
        Subscriptions.Add(_messenger.Subscribe<DailyReportCreatedMessage>(msg => OnCreateDailyReport(msg.DailyReportId)));
    }

    private async Task RefreshDailyReports(bool skipCleanup = false)
    {
        // Safe lets a failed sync fall through, so the reports already stored locally are still
        // shown.
        await _dailyReportService.SyncDown(ProjectId).Safe();
        // Counts are applied before the list is rebuilt, so the calendar marks and the list for
        // SelectedDate come from the same loaded data.
        AddReportsToCalendar(await LoadDailyReports(), skipCleanup);
        InitDailyReports(SelectedDate);
    }

    private void OnCreateDailyReport(Guid id)
    {
        // Only the new report's day is regrouped; its count and flags come from this single
        // report.
        AddReportsToCalendar(new[] { _contextManager.DailyReports.Get(id) });
        InitDailyReports(SelectedDate);
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        CreateNewDailyReportCommand = CommandFactory.CreateAsyncCommand(CreateNewDailyReport);
        SelectionChangedCommand = CommandFactory.CreateCommand<object>(SelectItem);
        ShowDatePickerCommand = CommandFactory.CreateCommand(OnShowDatePicker)!;
        FocusDayCommand = CommandFactory.CreateCommand<DateTimeOffset>(FocusDay);
        FocusTodayCommand = CommandFactory.CreateAsyncCommand(FocusToday);
        SelectDailyReportCommand = CommandFactory.CreateCommand<DailyReportViewModel>(SelectDailyReport);
    }

    private async Task<DailyReportViewModel[]> LoadDailyReports()
    {
        await _contextManager.DailyReports.Load(ProjectId).Safe();
        return _contextManager.DailyReports.List();
    }

    /// <summary>
    /// Groups reports by calendar day and writes each day's count and status flags onto the
    /// matching calendar item; days outside the loaded range are skipped.
    /// </summary>
    private void AddReportsToCalendar(IEnumerable<DailyReportViewModel> vms, bool skipCleanup = false)
    {
        var groups = vms
            .GroupBy(x => x.DateReport.Date)
            .ToArray();

        // Cleanup clears days that still show a count but no longer appear among the grouped
        // dates.
        if (!skipCleanup)
            CleanEmptyDays(groups.Select(g => g.Key));

        foreach (var group in groups)
        {
            var calendarItem = CalendarItems.Safe().FirstOrDefault(ci => ci.Day.Date.Date == group.Key);

            if (calendarItem == null)
                continue;

            calendarItem.ReportsCount = group.Count();
            calendarItem.HasInProgress = group.Any(r => r.Status == ReportStatus.InProgress);
            calendarItem.HasInReview = group.Any(r => r.Status == ReportStatus.InReview);
            calendarItem.HasRejected = group.Any(r => r.Status == ReportStatus.Unassigned);
            calendarItem.HasApproved = group.Any(r => r.Status == ReportStatus.Approved);
            calendarItem.HasCompleted = group.Any(r => r.Status == ReportStatus.Completed);
        }
    }

    private void CleanEmptyDays(IEnumerable<DateTime> daysWithReport)
    {
        // Materialised with ToArray before the loop, so clearing items cannot change the sequence
        // being enumerated.
        foreach (var day in CalendarItems
                     .Where(c => c.IsCountVisible)
                     .Select(c => c.Day.Date.Date)
                     .Except(daysWithReport)
                     .ToArray())
        {
            var calendarItem = CalendarItems.Safe().FirstOrDefault(ci => ci.Day.Date.Date == day);

            if (calendarItem == null)
                continue;

            calendarItem.ClearReportData();
        }
    }

    #endregion

    #region Actions

    private void SubscribeToSelectDateUpdates()
    {
        // Stored so FocusDate can dispose it after the picker reports a date.
        _selectDateToken = _messenger.Subscribe<DateUpdateMessage>(msg =>
            FocusDate(msg.SelectedDate).FireAndForget()
        );
    }

    private void OnShowDatePicker()
    {
        SubscribeToSelectDateUpdates();
        ShowViewModel<DailyReportSelectDateViewModel, ReportDateModel>(new ReportDateModel
        {
            ReportDate = FocusedDate
        });
    }

    private void SelectDailyReport(DailyReportViewModel dailyReport)
    {
        ShowViewModel<DailyReportDetailViewModel, Guid>(dailyReport.Id);
    }

    private async Task FocusToday()
    {
        // Clears the highlight on the old selection before SelectedDate moves to Today, while the
        // old date can still be found.
        UnselectPreviouslySelectedDate();

        SelectedDate = Today;

        await FocusDate(Today);

        InitDailyReports(Today);
    }

    private void UnselectPreviouslySelectedDate()
    {
        var calendarItem = CalendarItems.Safe().FirstOrDefault(ci => ci.Day.Date.Date == SelectedDate);

        if (calendarItem == null)
            return;

        // Selected is forced to true before Toggle so that Toggle always starts from the same
        // state.
        calendarItem.Selected = true;
        calendarItem.Toggle();
    }

    private async Task FocusDate(DateTimeOffset date)
    {
        date = date.ToTimeZone(_timeZoneInfo);

        // Disposed on every call, including the MinValue case below, so the picker subscription
        // never outlives one date update.
        _selectDateToken?.Dispose();

        // A date at DateTimeOffset.MinValue means no usable date came back, and the focus is left
        // unchanged.
        if (date.Date == DateTimeOffset.MinValue.Date)
            return;

        // Loads a new window only when the date is not already among the day items, so focusing a
        // loaded date keeps the current range.
        if (CalendarItems.None(vm => vm.Day.Date == date))
            await LoadCalendar(date);

        FocusDay(date);
    }

    private void FocusDay(DateTimeOffset dt)
    {
        FocusedDate = dt;
        RaisePropertyChanged(nameof(FocusedDayIndex));
    }

    /// <summary>
    /// Loads six months on each side of date, trimming whichever end overlaps the loaded range.
    /// Example: with days loaded for months 1 to 12 and date in month 12, start (month 6) lies
    /// inside, so start moves to one month after the last loaded day and clearing is skipped,
    /// giving an append instead of a reload.
    /// </summary>
    private Task LoadCalendar(DateTimeOffset date, bool clearIfNeeded = true)
    {
        var start = date.AddMonths(-6).ToTimeZone(_timeZoneInfo);
        var end = date.AddMonths(6).ToTimeZone(_timeZoneInfo);

        if (CalendarItems.Any())
        {
            var min = CalendarItems.Min(vm => vm.Day.Date);
            var max = CalendarItems.Max(vm => vm.Day.Date);
            if (start <= max && start >= min)
            {
                start = max.AddMonths(1);
                clearIfNeeded = false;
            }

            if (end >= min && end <= max)
            {
                end = min.AddMonths(-1);
                clearIfNeeded = false;
            }
        }

        // A window with no overlap replaces the list; clearing with change events suppressed
        // avoids one notification per removed item.
        if (clearIfNeeded)
        {
            using (CalendarItems.SuppressChangeEvents())
            {
                CalendarItems.Clear();
            }

            return LoadMonths(start, end);
        }

        return LoadMonths(start, end);
    }

    private async Task LoadMonths(DateTimeOffset startMonth, DateTimeOffset endMonth,
        IEnumerable<CalendarItemViewModel>? exceptOverride = null)
    {
        // Days already in CalendarItems are skipped unless a caller supplies its own exclusion
        // set.
        var itemsToExclude = exceptOverride ?? CalendarItems.ToArray();

        // Building the days runs on a worker thread; only the sorted insert touches the bound
        // collection.
        var newDays = await Task.Run(() =>
            CalendarHelper.GetMonths(startMonth, endMonth, false, false, _timeZoneInfo)
                .SelectMany(m => m.AllDays)
                .Select(d => new CalendarItemViewModel
                {
                    Day = d,
                    IsProjectStart = d.Date == ProjectStart,
                    IsProjectEnd = d.Date == ProjectEnd,
                    IsHighlighted = d.Date == Today,
                    Enabled = d.Date >= ProjectStart && d.Date <= ProjectEnd
                })
                .Except(itemsToExclude, new GenericEqualityComparer<CalendarItemViewModel>(ci => ci.Day.Date))
                .ToArray());

        // Inserted in tick order, so the list stays chronological whether the new months fall
        // before or after the loaded ones.
        CalendarItems.InsertRangeSortedSuppressed(newDays, (d => d.Day.Date.Ticks), false);
    }

    private async Task GetProjectDatesAndTimezone()
    {
        var simpleProject = await _projectService.GetSimpleProject(ProjectId);

        // A missing start or end becomes MinValue or MaxValue, so an open-ended project puts no
        // limit on that side.
        ProjectStart = (simpleProject.StartDate ?? DateTimeOffset.MinValue).ToTimeZone(_timeZoneInfo);
        ProjectEnd = (simpleProject.EndDate ?? DateTimeOffset.MaxValue).ToTimeZone(_timeZoneInfo);
        Today = DateTimeOffset.Now.ToTimeZone(_timeZoneInfo);
    }

    #endregion

    #region CreatingDailyReports

    private async Task CreateNewDailyReport()
    {
        // Outside the project range an alert is shown and no modal opens.
        if (IsWithinProjectScope(SelectedDate))
            ShowModalViewModel<CreateOrEditDailyReportViewModel>(true,
                null, new
                {
                    reportDate = SelectedDate.Date.ToString(),
                    ProjectId = ProjectId,
                    canEdit = false
                });
        else
            await AsyncAlert.ShowSystem(string.Empty, Localize("daily_reports_outside_scope_message"),
                Localize("ok")!);
    }

    private void SelectItem(object? calendarCell)
    {
        // Phones show the selected day's reports in the list on this screen; tablets and desktops
        // open a popover anchored to the tapped cell; any other form factor does nothing.
        switch (DeviceInfo.FormFactor)
        {
            case FormFactor.Phone:
                UpdateDailyReports(calendarCell);
                break;
            case FormFactor.Tablet:
            case FormFactor.Desktop:
                OnDaySelected(calendarCell);
                break;
        }
    }

    private void OnDaySelected(object? calendarCell)
    {
        var calendarItem = ToCalendarItem(calendarCell);

        if (calendarItem == null)
            return;

        SelectedDate = calendarItem.Day.Date;

        // The popover gets the cell itself as its anchor, and the date's position in the project
        // as an integer.
        if (IsWithinProjectScope(SelectedDate))
            ShowPopoverViewModel<DailyReportsSelectedDateViewModel>(calendarCell!, new
            {
                reportDate = SelectedDate.Date.ToString(),
                ProjectDate = (int)GetProjectDate(SelectedDate),
                CanAddDailyReport = CanAddDailyReport,
                ProjectId = ProjectId
            });
        else
            AsyncAlert.ShowSystem(string.Empty, Localize("daily_reports_outside_scope_message"), Localize("ok")!)
                .FireAndForget();
    }

    private void UpdateDailyReports(object? calendarCell)
    {
        var calendarItem = ToCalendarItem(calendarCell);

        if (calendarItem == null)
            return;

        SelectedDate = calendarItem.Day.Date;

        InitDailyReports(SelectedDate);

        // Lets the view mark the list when the selected day is the project's first or last day.
        IsProjectStartSelected = calendarItem.IsProjectStart;
        IsProjectEndSelected = calendarItem.IsProjectEnd;
    }

    /// <summary>
    /// Accepts the item view model itself, or a bound cell whose DataContext holds one; anything
    /// else yields null and the caller returns.
    /// </summary>
    private static CalendarItemViewModel? ToCalendarItem(object? selection) =>
        selection switch
        {
            CalendarItemViewModel vm => vm,
            IMvxDataConsumer consumer => consumer.DataContext as CalendarItemViewModel,
            _ => null
        };

    private void InitDailyReports(DateTimeOffset dt)
    {
        // Reads from the in-memory context, not the server, and orders the day's reports by the
        // numeric value of their Status.
        DailyReports = _contextManager.DailyReports.List()
            .Where(dr => dr.DateReport.Date == dt)
            .OrderBy(dr => dr.Status)
            .ToArray();
    }

    /// <summary>
    /// Uses exact equality, so only a date whose time and offset match ProjectStart or ProjectEnd
    /// counts as Start or End.
    /// </summary>
    private ProjectDate GetProjectDate(DateTimeOffset dt) =>
        dt == ProjectStart ? ProjectDate.Start :
        dt == ProjectEnd ? ProjectDate.End :
        ProjectDate.Middle;

    /// <summary>
    /// Bounds are inclusive, so reports may be created on the first and last project days.
    /// </summary>
    private bool IsWithinProjectScope(DateTimeOffset dt) => dt >= ProjectStart && dt <= ProjectEnd;

    #endregion

    #region Load Page

    private async Task LoadPage(int increment)
    {
        // Only -1 and 1 are handled; any other increment loads nothing.
        switch (increment)
        {
            case -1:
                await LoadPreviousPage();
                break;
            case 1:
                await LoadNextPage();
                break;
        }
    }

    private async Task LoadNextPage()
    {
        var lastItem = CalendarItems.LastOrDefault();

        if (lastItem == null)
            return;

        // A leading or trailing cell already falls in the next month, so paging starts there;
        // otherwise it moves one month past the last item, then loads six months.
        var startDate = lastItem.Day.IsLeadingOrTrailing
            ? lastItem.Day.Date
            : lastItem.Day.Date.AddMonths(1);

        await LoadMonths(startDate, startDate.AddMonths(6));
    }

    private async Task LoadPreviousPage()
    {
        var firstItem = CalendarItems.FirstOrDefault();

        if (firstItem == null)
            return;

        // Mirrors LoadNextPage: the page ends at the first cell's month, or the month before it,
        // and reaches six months further back.
        var endDate = firstItem.Day.IsLeadingOrTrailing
            ? firstItem.Day.Date
            : firstItem.Day.Date.AddMonths(-1);

        await LoadMonths(endDate.AddMonths(-6), endDate);
    }

    #endregion

    #region Helpers

    private int GetFocusedDayIndex()
    {
        // The index points to the first day of the focused month, so the view scrolls to the start
        // of that month, not to the focused day.
        var firstOfMonth = new DateTimeOffset(FocusedDate.Date.GetFirstDayOfMonth())
            .ToTimeZone(_timeZoneInfo);

        var calendarItem = CalendarItems.FirstOrDefault(ci => ci.Day.Date == firstOfMonth);
        var index = CalendarItems.IndexOf(calendarItem);
        return index;
    }

    #endregion
}
