/*
 * Lists the daily reports that fall on one chosen date and lets the user open one or start a new
 * one. Prepare parses the date, project date, add permission and project id from the navigation
 * parameters. Initialize then filters all reports from the context manager down to that calendar
 * day and orders them by status. Both commands close this dialog first, then navigate on with
 * either the report id or the date and project id.
 */
using System.Linq;
using System.Windows.Input;
using global::Models.Navigation;
using LannoDor.Client;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.DailyReports.Modals
{
    public class DailyReportsSelectedDateViewModel : BaseViewModel
    {
        private DailyReportViewModel[] _dailyReports;
        private DateTimeOffset _selectedDate;
        private ProjectDate _projectDate;
        private bool _canAddDailyReport;

        /// <summary>
        /// Kept only to pass on when a new report is created.
        /// </summary>
        private Guid _projectId;

        private readonly IContextManager _contextManager;

        public DailyReportViewModel[] DailyReports
        {
            get { return _dailyReports; }
            set { SetProperty(ref _dailyReports, value); }
        }

        public DateTimeOffset SelectedDate
        {
            get => _selectedDate;
            private set => SetProperty(ref _selectedDate, value);
        }

        public ProjectDate ProjectDate
        {
            get => _projectDate;
            private set => SetProperty(ref _projectDate, value);
        }

        public bool CanAddDailyReport
        {
            get => _canAddDailyReport;
            private set => SetProperty(ref _canAddDailyReport, value);
        }

        public bool HasDailyReports => DailyReports.Safe().Any();

        public ICommand SelectDailyReportCommand { get; private set; }
        public ICommand CreateNewDailyReportCommand { get; private set; }

        public DailyReportsSelectedDateViewModel(IContextManager contextManager)
        {
            _contextManager = contextManager;
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            base.Prepare(parameter);

            // DateTimeOffset.Parse throws on text it cannot read, so a bad reportDate fails during
            // Prepare.
            SelectedDate = parameter.Get<DateTimeOffset>("reportDate", DateTimeOffset.Parse);
            // The text is turned into an int by SafeToInt and then cast to the ProjectDate enum.
            ProjectDate = (ProjectDate)parameter.Get("projectDate", s => StringExtensions.SafeToInt(s));
            CanAddDailyReport = parameter.Get("canAddDailyReport", s => StringExtensions.SafeToBool(s));
            _projectId = parameter.Get("projectId", p => StringExtensions.SafeToGuid(p));
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            InitDailyReports();
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            SelectDailyReportCommand = CommandFactory.CreateAsyncCommand<DailyReportViewModel>(SelectDailyReport);
            CreateNewDailyReportCommand = CommandFactory.CreateAsyncCommand(CreateNewDailyReport);
        }

        private void InitDailyReports()
        {
            // Only the date parts are compared, so the time of day is ignored. OrderBy is stable,
            // so reports with the same status keep the order the list returned them in.
            DailyReports = _contextManager.DailyReports.List().Where(dr => dr.DateReport.Date == SelectedDate.Date).OrderBy(dr => (int)dr.Status).ToArray();
        }

        private async Task SelectDailyReport(DailyReportViewModel dailyReport)
        {
            // Closing first means the detail view opens after this dialog has gone.
            await NavigationService.Close(this);

            ShowViewModel<DailyReportDetailViewModel, Guid>(dailyReport.Id);
        }

        private async Task CreateNewDailyReport()
        {
            await NavigationService.Close(this);

            // SelectedDate.Date.ToString() sends midnight of the chosen day, formatted with the
            // current culture.
            ShowModalViewModel<CreateOrEditDailyReportViewModel>(true, null, new { reportDate = SelectedDate.Date.ToString(), projectId = _projectId, canEdit = false });
        }
    }
}
