/*
 * Loads a project's daily reports and keeps two arrays: every report, and the ones passing both
 * the column filters and the free-text search. The filtered reports are then grouped into calendar
 * weeks, and each week remembers whether it was collapsed. Initialize reads the user's role, the
 * project dates and the project users before the first refresh, and only then subscribes to filter
 * changes, report additions and report removals. Each change goes through SetDailyReports or
 * ApplyFilters, which rebuild the filtered array and the week groups.
 */
using System.Globalization;
using System.Windows.Input;
using MvvmCross.Navigation;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Converters;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModels.DailyReports.Popovers;
using LannoDor.Core.ViewModelsContext;
using LannoDor.Database.Entities;
using LannoDor.Settings;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.DailyReports;

public class DailyReportListViewModel : BaseBrowseViewModel
{
    private readonly IProjectService _projectService;
    private readonly IDailyReportService _dailyReportService;
    private readonly IContextManager _contextManager;

    public DailyReportListViewModel(IProjectService projectService, IDailyReportService dailyReportService, IContextManager contextManager, IProjectBrowseService projectBrowseService) : base(projectBrowseService)
    {
        _projectService = projectService;
        _dailyReportService = dailyReportService;
        _contextManager = contextManager;
        Filters = new(Localize, FormatDate);
    }

    public DailyReportViewModel[] DailyReports
    {
        get;
        private set
        {
            // A null value is stored as an empty array, so the counts and Any checks never
            // dereference null. The dependent properties are notified only when SetProperty
            // reports a change.
            if (SetProperty(ref field, value ?? []))
            {
                RaisePropertyChanged(nameof(HasDailyReports));
                RaisePropertyChanged(nameof(IsEmptyStateVisible));
                RaisePropertyChanged(nameof(TotalDailyReportsCount));
            }
        }
    } = [];

    public DailyReportViewModel[] FilteredDailyReports
    {
        get;
        private set
        {
            if (SetProperty(ref field, value ?? []))
            {
                RaisePropertyChanged(nameof(HasFilteredDailyReports));
                RaisePropertyChanged(nameof(DailyReportsCount));
                RaisePropertyChanged(nameof(Title));
            }
        }
    } = [];

    public List<DailyReportWeekGroupViewModel> WeekGroups
    {
        get;
        private set => SetProperty(ref field, value);
    } = [];

    public bool HasDailyReports => DailyReports.Any();

    /// <summary>
    /// Stays false until the first refresh completes, so the empty state is not shown while the
    /// first load is still running.
    /// </summary>
    public bool IsEmptyStateVisible => _hasLoaded && !HasDailyReports;

    public bool HasFilteredDailyReports => FilteredDailyReports.Any();

    public int DailyReportsCount => FilteredDailyReports.Length;

    public int TotalDailyReportsCount => DailyReports.Length;

    /// <summary>
    /// With 12 reports of which 5 pass the filters, the title ends in "(5/12)". When nothing is
    /// filtered out it ends in "(12)".
    /// </summary>
    public string Title => DailyReportsCount == TotalDailyReportsCount ? $"{Localize("daily_reports_title")} ({TotalDailyReportsCount})" : $"{Localize("daily_reports_title")} ({DailyReportsCount}/{TotalDailyReportsCount})";

    public bool CanAddDailyReport
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public bool SortDescending
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                // Changing the sort order only regroups the already filtered reports. The filters
                // are not re-run.
                RefreshWeekGroups();
            }
        }
    } = true;

    public string? SearchText
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                ApplyFilters();
            }
        }
    }

    public DailyReportListFilters Filters { get; }
    public ICommand CreateNewDailyReportCommand { get; private set; } = null!;
    public ICommand SelectDailyReportCommand { get; private set; } = null!;
    public ICommand ToggleSortCommand { get; private set; } = null!;
    public ICommand ClearAllFiltersCommand { get; private set; } = null!;
    public ICommand ShowDateFilterCommand { get; private set; } = null!;
    public ICommand ShowReporterFilterCommand { get; private set; } = null!;
    public ICommand ShowReviewerFilterCommand { get; private set; } = null!;
    public ICommand ShowStatusFilterCommand { get; private set; } = null!;

    private readonly LocalizedFullNameConverter _fullNameConverter = new();
    /// <summary>
    /// Holds the week starts of collapsed groups. Because it is keyed by week start and lives
    /// outside WeekGroups, collapse state survives regrouping, and survives weeks that are
    /// temporarily filtered out.
    /// </summary>
    private readonly HashSet<DateTime> _collapsedWeeks = [];
    private User[] _projectUsers = [];
    /// <summary>
    /// True while a sync and load are running, so that additions raised by the context during that
    /// time are ignored.
    /// </summary>
    private bool _isLoading;
    private bool _hasLoaded;
    private DateTimeOffset? _projectStart;
    private DateTimeOffset? _projectEnd;

    public override async Task Initialize()
    {
        await base.Initialize();
        CanAddDailyReport = (await _projectService.GetProjectRole(ProjectId)).CanAddDailyReport();

        var project = await _projectService.GetSimpleProject(ProjectId);
        _projectStart = project?.StartDate;
        _projectEnd = project?.EndDate;

        // A null result leaves an empty user array, so the reporter and reviewer filters can still
        // be built.
        var users = await _projectService.GetUsers(ProjectId, false, includeDisabled: true).SafeOrDefault();
        _projectUsers = users?.ToArray() ?? [];

        using (Progress(textKey: "progress_loading"))
        {
            await RefreshDailyReports();
        }

        // These subscriptions start only after the first refresh has finished.
        SubscribeWithPersistence(Filters.ObserveChanged(), _ => ApplyFilters());
        SubscribeWithPersistence(_contextManager.DailyReports.Observe(), OnDailyReportAdded);
        SubscribeWithPersistence(_dailyReportService.ObserveDailyReportRemoved(), OnDailyReportRemoved);
    }

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        if(!isFirstTime)
        {
            // Initialize already refreshed on first appearance. Later appearances refetch to pick
            // up changes made elsewhere.
            RefreshDailyReports().FireAndForget();
        }
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        CreateNewDailyReportCommand = CommandFactory.CreateCommand(CreateNewDailyReport);
        SelectDailyReportCommand = CommandFactory.CreateCommand<DailyReportViewModel>(SelectDailyReport);
        ToggleSortCommand = CommandFactory.CreateCommand(() => SortDescending = !SortDescending);
        ClearAllFiltersCommand = CommandFactory.CreateCommand(ClearAllFilters);
        ShowDateFilterCommand = CommandFactory.CreateCommand<object>(view => ShowFilter(view, DailyReportListColumn.Date));
        ShowReporterFilterCommand = CommandFactory.CreateCommand<object>(view => ShowFilter(view, DailyReportListColumn.Reporter));
        ShowReviewerFilterCommand = CommandFactory.CreateCommand<object>(view => ShowFilter(view, DailyReportListColumn.Reviewer));
        ShowStatusFilterCommand = CommandFactory.CreateCommand<object>(view => ShowFilter(view, DailyReportListColumn.Status));
    }

    private void ClearAllFilters()
    {
        SearchText = null;
        Filters.ClearAll();
    }

    private async Task RefreshDailyReports()
    {
        // The finally block clears the flag even if an await throws. Afterwards, the full context
        // list is read once instead of reacting to each addition.
        _isLoading = true;
        try
        {
            await _dailyReportService.SyncDown(ProjectId).Safe();
            await _contextManager.DailyReports.Load(ProjectId).Safe();
        }
        finally
        {
            _isLoading = false;
        }

        SetDailyReports(_contextManager.DailyReports.List());
        if(!_hasLoaded)
        {
            _hasLoaded = true;
            RaisePropertyChanged(nameof(IsEmptyStateVisible));
        }
    }

    private void OnDailyReportAdded(DailyReportViewModel dailyReport)
    {
        if (_isLoading || dailyReport is null)
        {
            return;
        }

        // Any existing report with the same Id is removed before the new one is appended, so an
        // edited report replaces its old copy rather than duplicating it.
        SetDailyReports(DailyReports.Where(dr => dr.Id != dailyReport.Id).Append(dailyReport));
    }

    private void OnDailyReportRemoved(Guid id)
    {
        // Unknown ids are ignored, which avoids rebuilding the filters and groups for nothing.
        if (DailyReports.None(dr => dr.Id == id))
        {
            return;
        }

        SetDailyReports(DailyReports.Where(dr => dr.Id != id));
    }

    private void SetDailyReports(IEnumerable<DailyReportViewModel> dailyReports)
    {
        // Every change to the report set also rebuilds the user lists in the filters and
        // re-applies filtering.
        DailyReports = dailyReports.Safe().ToArray();
        RefreshFilterUsers();
        ApplyFilters();
    }

    private void RefreshFilterUsers()
    {
        // The reporter options are users whose role grants daily report access, plus anyone
        // actually named on a report. This keeps users who no longer qualify selectable. Reviewer
        // options follow the same rule using the manager role.
        Filters.SetUsers(DailyReportListColumn.Reporter, FilterUsers(_projectUsers.Where(u => u.ProjectRole.HasDailyReportsAccess()), DailyReports.Select(dr => dr.Reporter?.UserId)));
        Filters.SetUsers(DailyReportListColumn.Reviewer, FilterUsers(_projectUsers.Where(u => u.ProjectRole.IsDailyReportManager()), DailyReports.Select(dr => dr.Reviewer?.UserId)));
    }

    private IEnumerable<(Guid Id, string Name)> FilterUsers(IEnumerable<User> eligibleUsers, IEnumerable<Guid?> usedUserIds)
    {
        // Null ids are dropped and Union removes duplicates. For example, eligible {A, B} and used
        // {B, C, null} give {A, B, C}. Each name is looked up with FirstOrFormerUser, keyed by the
        // same id.
        var allIds = eligibleUsers.Select(u => u.UserId).Union(usedUserIds.Where(id => id.HasValue).Select(id => id!.Value));
        return allIds.Select(id => (id, FullName(_projectUsers.FirstOrFormerUser(u => u.UserId == id, id)?.FullName)));
    }

    private bool MatchesSearch(DailyReportViewModel dailyReport)
    {
        // Trimming means a search of only whitespace matches every report.
        var search = SearchText?.Trim();
        if (string.IsNullOrEmpty(search))
        {
            return true;
        }

        // A report matches if its abbreviated date, reporter name, reviewer name or localized
        // status contains the search text. The comparison ignores case under the current culture,
        // and null texts never match. The status key is "ReportStatus_" followed by the enum value
        // name.
        return new[]
            {
                DateConverter.FormatAbbreviated(dailyReport.DateReport, Culture),
                FullName(dailyReport.Reporter?.FullName),
                FullName(dailyReport.Reviewer?.FullName),
                Localize($"{nameof(ReportStatus)}_{dailyReport.Status}")
            }
            .Any(text => text?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    /// <summary>
    /// A converter result that is not a string becomes null, which MatchesSearch then treats as no
    /// match.
    /// </summary>
    private string? FullName(string? fullName) => _fullNameConverter.Convert(fullName, typeof(string), null, CultureInfo.CurrentCulture) as string;

    private void ApplyFilters()
    {
        FilteredDailyReports = DailyReports.Where(dr => Filters.Matches(dr) && MatchesSearch(dr)).ToArray();
        RefreshWeekGroups();
    }

    private void RefreshWeekGroups()
    {
        // Before the groups are replaced, the current collapse state of each visible group is
        // recorded. Expanding a group removes its week from the set.
        foreach(var group in WeekGroups.Safe())
        {
            if(group.IsCollapsed)
            {
                _collapsedWeeks.Add(group.WeekStart);
            }
            else
            {
                _collapsedWeeks.Remove(group.WeekStart);
            }
        }

        // Each new group whose week start was recorded as collapsed starts collapsed again.
        var groups = DailyReportWeekGrouping.Group(FilteredDailyReports, SortDescending, FormatWeekTitle);
        foreach(var group in groups)
        {
            group.IsCollapsed = _collapsedWeeks.Contains(group.WeekStart);
        }
        WeekGroups = groups;
    }

    private string FormatWeekTitle(DateTime weekStart, DateTime weekEnd)
        => string.Format(Culture, Localize("daily_report_list_week_of") ?? string.Empty, FormatDate(weekStart), FormatDate(weekEnd));

    private string FormatDate(DateTime date)
        => string.Format(Culture , Localize("daily_reports_long_date_format") ?? "{0:D}" , date);

    /// <summary>
    /// The text provider's language takes precedence over the thread culture for dates and search
    /// matching.
    /// </summary>
    private CultureInfo Culture => TextProvider?.CurrentLanguage ?? CultureInfo.CurrentCulture;

    /// <summary>
    /// The default date is passed as text from DateTime.ToString, so it uses the current culture's
    /// format.
    /// </summary>
    private void CreateNewDailyReport() => ShowModalViewModel<Modals.CreateOrEditDailyReportViewModel>(true, parameterValuesObject: new { reportDate = DefaultReportDate().ToString(), projectId = ProjectId });

    /// <summary>
    /// Today is clamped into the project's date range. With a project ending on the 10th and today
    /// the 15th, the result is the 10th. A start date after today gives the start date instead.
    /// </summary>
    private DateTime DefaultReportDate()
    {
        var today = DateTime.Today;
        if(_projectEnd.HasValue && today > _projectEnd.Value.Date)
        {
            return _projectEnd.Value.Date;
        }

        if(_projectStart.HasValue && today < _projectStart.Value.Date)
        {
            return _projectStart.Value.Date;
        }

        return today;
    }

    private void SelectDailyReport(DailyReportViewModel dailyReport)
    {
        // A null command parameter opens nothing.
        if (dailyReport is null)
        {
            return;
        }

        ShowViewModel<DailyReportDetailViewModel, Guid>(dailyReport.Id);
    }

    /// <summary>
    /// The column is passed to the popover by its enum name as a string.
    /// </summary>
    private void ShowFilter(object originatingView, DailyReportListColumn column) => ShowPopoverViewModel<DailyReportListFilterViewModel>(originatingView, new { filterColumn = column.ToString() });
}
