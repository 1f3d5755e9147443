using System.Globalization;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Models.Calendar;
using LannoDor.Core.Models.Plan;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports;
using LannoDor.Core.ViewModels.DailyReports.Modals;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Plan
{
    public class PlanViewModel : BaseBrowseViewModel
    {
        private readonly IPlanService _planService;
        private readonly IGlobalSyncService _globalSyncService;

        private MvxSubscriptionToken _selectDateToken;
        private bool _isLoaded;

        private DateTime _firstMonday;
        private IReadOnlyList<PlanWeekViewModel> _weeks = [];
        private string _plannedText;
        private string _projectedEndText;
        private bool _isLate;
        private bool _hasTasks;

        public PlanViewModel(
            IPlanService planService,
            IGlobalSyncService globalSyncService,
            IProjectBrowseService projectBrowseService) : base(projectBrowseService)
        {
            _planService = planService;
            _globalSyncService = globalSyncService;

            // Starts on the Monday of the current week so the first load shows today.
            _firstMonday = DailyReportWeekGrouping.WeekStart(DateTime.Today);

            // A project sync (a project-wide refresh or an edit to daily reports) can change these
            // tasks, so reload once it lands. Re-reading on `Syncing` too would refetch while a sync
            // is still in flight.
            this.Observe(
                _globalSyncService.GetAndObserveSyncStatus()
                    .Where(s => s.ProjectId == ProjectId && s.State == SyncState.Completed),
                _ => LoadWeeks().FireAndForget());
        }

        public string Title => Localize("navigationmenu_plan");

        public string BackText => Localize("projects");

        public string TodayText => Localize("daily_reports_today");

        public string ProjectedEndLabel => Localize("plan_projected_end");

        public string EmptyPlanMessage => Localize("plan_empty");

        /// <summary>
        /// One week spans the full screen on a phone; a tablet widens it into a grid showing four
        /// weeks.
        /// </summary>
        public int WeekCount => DeviceInfo.FormFactor switch
        {
            FormFactor.Phone => 1,
            FormFactor.Tablet => 4,
            _ => 5,
        };

        /// <summary>
        /// Left edge of the span currently shown, always a Monday.
        /// </summary>
        public DateTime FirstMonday
        {
            get => _firstMonday;
            private set
            {
                // RangeText depends on FirstMonday, so it is raised only when the value actually
                // changes.
                if (SetProperty(ref _firstMonday, value))
                {
                    RaisePropertyChanged(nameof(RangeText));
                }
            }
        }

        /// <summary>
        /// Stepping a single week on a phone must read as that week, not the whole multi-week span.
        /// </summary>
        public string RangeText => DeviceInfo.FormFactor == FormFactor.Phone
            ? FormatWeekRange(FirstMonday, FirstMonday.AddDays(7 - 1))
            : FormatRange(FirstMonday, FirstMonday.AddDays((7 * WeekCount) - 1));

        public IReadOnlyList<PlanWeekViewModel> Weeks
        {
            get => _weeks;
            private set => SetProperty(ref _weeks, value);
        }

        public string PlannedText
        {
            get => _plannedText;
            private set
            {
                // The Has flags are raised only on real changes, keeping bindings in step without
                // redundant notifications.
                if (SetProperty(ref _plannedText, value))
                {
                    RaisePropertyChanged(nameof(HasPlannedDates));
                }
            }
        }

        public bool HasPlannedDates => !string.IsNullOrEmpty(PlannedText);

        public string ProjectedEndText
        {
            get => _projectedEndText;
            private set
            {
                if (SetProperty(ref _projectedEndText, value))
                {
                    RaisePropertyChanged(nameof(HasProjectedEnd));
                }
            }
        }

        public bool HasProjectedEnd => !string.IsNullOrEmpty(ProjectedEndText);

        public bool IsLate
        {
            get => _isLate;
            private set => SetProperty(ref _isLate, value);
        }

        public bool HasTasks
        {
            get => _hasTasks;
            private set
            {
                if (SetProperty(ref _hasTasks, value))
                {
                    RaisePropertyChanged(nameof(ShowEmptyPlanMessage));
                }
            }
        }

        /// <summary>
        /// The backend reports when the plan has no work at all rather than blank weeks, so the
        /// message stands in for them. Hidden until the first load so it never flashes before data.
        /// </summary>
        public bool ShowEmptyPlanMessage => _isLoaded && !HasTasks;

        public ICommand PreviousCommand { get; private set; }

        public ICommand NextCommand { get; private set; }

        public ICommand TodayCommand { get; private set; }

        public ICommand JumpToDateCommand { get; private set; }

        public ICommand ShowDatePickerCommand { get; private set; }

        public ICommand RefreshCommand { get; private set; }

        protected override void InitCommands()
        {
            base.InitCommands();

            // Paging moves by the whole visible span, e.g. four weeks back on a tablet.
            PreviousCommand = CommandFactory.CreateAsyncCommand(() => ShowWeeksFrom(FirstMonday.AddDays(-7 * WeekCount)));
            NextCommand = CommandFactory.CreateAsyncCommand(() => ShowWeeksFrom(FirstMonday.AddDays(7 * WeekCount)));
            TodayCommand = CommandFactory.CreateAsyncCommand(() => ShowWeeksFrom(DateTime.Today));
            JumpToDateCommand = CommandFactory.CreateAsyncCommand<DateTime>(ShowWeeksFrom);
            ShowDatePickerCommand = CommandFactory.CreateCommand(ShowDatePicker);
            RefreshCommand = CommandFactory.CreateAsyncCommand(Refresh);
        }

        public override async Task Initialize()
        {
            using (Progress(true, false, "progress_loading"))
            {
                try
                {
                    await LoadWeeks();
                }
                finally
                {
                    // Set in finally so a failed load still lets the empty message appear rather
                    // than staying hidden forever.
                    _isLoaded = true;
                    await RaisePropertyChanged(nameof(ShowEmptyPlanMessage));
                }
            }

            await base.Initialize();
        }

        /// <summary>
        /// Snaps the date to the Monday of its week and reloads the plan from there.
        /// </summary>
        private Task ShowWeeksFrom(DateTime date)
        {
            // Any date, including one from the picker, is snapped so FirstMonday stays a Monday.
            FirstMonday = DailyReportWeekGrouping.WeekStart(date);
            return LoadWeeks();
        }

        private async Task Refresh()
        {
            // Re-run the same project-wide sync this screen already subscribes to, then read the
            // rebuilt plan.
            using (Progress(true, false, "progress_loading"))
            {
                // Sync errors are swallowed so the plan is still reread from local data
                // afterwards.
                await _globalSyncService.SyncProject(ProjectId, ignoreThrottle: true)
                    .Safe("Unable to sync the plan");
            }

            // Runs after the progress scope closes, so the reload shows no spinner; the completed
            // sync may also trigger its own reload.
            await LoadWeeks();
        }

        private void ShowDatePicker()
        {
            // Any earlier subscription is dropped so one picker never delivers two dates.
            _selectDateToken?.Dispose();

            _selectDateToken = _messenger.Subscribe<DateUpdateMessage>(OnDateSelected);

            this.ShowViewModel<DailyReportSelectDateViewModel, ReportDateModel>(new ReportDateModel
            {
                ReportDate = FirstMonday,
            });
        }

        private void OnDateSelected(DateUpdateMessage message)
        {
            // The subscription is single-use, ending as soon as one date arrives.
            _selectDateToken?.Dispose();
            _selectDateToken = null;

            // DateTime.MinValue is what the modal sends when dismissed without a choice.
            if (message.SelectedDate.Date == DateTime.MinValue.Date)
            {
                return;
            }

            ShowWeeksFrom(message.SelectedDate.Date).FireAndForget();
        }

        private async Task LoadWeeks()
        {
            // The request covers WeekCount weeks from FirstMonday, matching the visible span.
            PlanBoard board = await _planService.GetWeeks(ProjectId, FirstMonday, WeekCount);

            // Computed per load so kickers stay right after midnight on a Monday.
            DateTime thisWeek = DailyReportWeekGrouping.WeekStart(DateTime.Today);

            Weeks = board.Weeks
                .Select(week => ToWeekViewModel(week, thisWeek))
                .ToList();

            // Projected end only appears for behind/late projects, so during
            // pre-start or pure delay (planned present, projected absent) planned carries the
            // header alone; both null on an empty plan hides the header entirely.
            PlannedText = board.PlannedStart.HasValue && board.PlannedEnd.HasValue
                ? string.Format(Culture, Localize("plan_planned_format") ?? "{0}", FormatRange(board.PlannedStart.Value, board.PlannedEnd.Value))
                : null;

            // Absent projected end yields null, which hides the projected end row.
            ProjectedEndText = board.ProjectedEnd.HasValue
                ? FormatDate(board.ProjectedEnd.Value)
                : null;

            IsLate = board.IsLate;
            HasTasks = board.HasTasks;
        }

        private PlanWeekViewModel ToWeekViewModel(PlanWeek week, DateTime thisWeek)
        {
            List<PlanTaskViewModel> tasks = week.Tasks
                .Select(task =>
                {
                    // Milestones format only their start date and are never marked as continued.
                    if (task.IsMilestone)
                    {
                        // A milestone lands on one day, so it reads as a day rather than a range.
                        string milestoneRange = string.Format(
                            Culture,
                            Localize("plan_milestone_date_format") ?? "{0:d}",
                            task.Start);

                        return new PlanTaskViewModel(
                            task.Name,
                            milestoneRange,
                            task.GroupPath,
                            string.Join(", ", task.Crews),
                            isContinued: false,
                            isMilestone: true);
                    }

                    string range = FormatRange(task.Start, task.End);
                    // A continued task keeps its range inside the continued format so it reads as
                    // ongoing work.
                    string displayRange = task.IsContinued
                        ? string.Format(Culture, Localize("plan_continued_format") ?? "{0}", range)
                        : range;

                    return new PlanTaskViewModel(
                        task.Name,
                        displayRange,
                        task.GroupPath,
                        string.Join(", ", task.Crews),
                        task.IsContinued);
                })
                .ToList();

            return new PlanWeekViewModel(
                week.WeekStart,
                Kicker((week.WeekStart - thisWeek).Days / 7),
                FormatRange(week.WeekStart, week.WeekEnd),
                week.WeekStart == thisWeek,
                tasks,
                Localize("plan_no_tasks_this_week"));
        }

        /// <summary>
        /// Values below -1 fall to the last arm and are shown as a positive count, e.g. -3 becomes
        /// 3 weeks ago.
        /// </summary>
        private string Kicker(int weeksFromNow) => weeksFromNow switch
        {
            0 => Localize("plan_this_week"),
            1 => Localize("plan_next_week"),
            -1 => Localize("plan_last_week"),
            > 1 => string.Format(Culture, Localize("plan_in_weeks") ?? "{0}", weeksFromNow),
            _ => string.Format(Culture, Localize("plan_weeks_ago") ?? "{0}", -weeksFromNow),
        };

        private string FormatRange(DateTime start, DateTime end) => string.Format(
            Culture,
            Localize("plan_date_range_format") ?? "{0:d} - {1:d}",
            start,
            end);

        /// <summary>
        /// A single week reads as one month/year when its days share it, so the shared "May 31 –
        /// Jun 6" form is reserved for a span that genuinely crosses a boundary.
        /// </summary>
        private string FormatWeekRange(DateTime start, DateTime end)
        {
            string formatKey = start.Year != end.Year
                ? "plan_date_range_cross_year_format"
                : start.Month != end.Month
                    ? "plan_date_range_format"
                    : "plan_date_range_same_month_format";

            // Each branch picks a resource key, with one shared fallback format if the key is
            // missing.
            return string.Format(Culture, Localize(formatKey) ?? "{0:d} - {1:d}", start, end);
        }

        private string FormatDate(DateTime date) => string.Format(
            Culture,
            Localize("plan_date_format") ?? "{0:d}",
            date);

        /// <summary>
        /// Falls back to the device culture when no text provider language is set.
        /// </summary>
        private CultureInfo Culture => TextProvider?.CurrentLanguage ?? CultureInfo.CurrentCulture;
    }
}
