/*
 * Shows the status details of one daily report. Prepare reads the report id from the navigation
 * parameters, along with the reporter and reviewer users as JSON when they are present. Initialize
 * then looks the report up by that id in the context manager, so it relies on Prepare having run
 * first. A missing reporter or reviewer leaves that property null.
 */
using global::Models.Navigation;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Helpers;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.DailyReports.Modals
{
    public class DailyReportStatusInfoViewModel : BaseViewModel
    {
        private User _reporter;
        private User _reviewer;
        private DailyReportViewModel _dailyReport;
        private readonly IContextManager _contextManager;
        private Guid _dailyReportId;

        public User Reporter
        {
            get => _reporter;
            set => SetProperty(ref _reporter, value);
        }

        public User Reviewer
        {
            get => _reviewer;
            set => SetProperty(ref _reviewer, value);
        }

        public DailyReportViewModel DailyReport
        {
            get => _dailyReport;
            set => SetProperty(ref _dailyReport, value);
        }

        public DailyReportStatusInfoViewModel(IContextManager contextManager)
        {
            _contextManager = contextManager;
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            base.Prepare(parameter);

            // new Guid(string) throws if the id entry is null or not in a Guid format.
            _dailyReportId = new Guid(parameter.Get("id"));

            var reporter = parameter.Get("reporter");
            // An empty or absent entry is skipped instead of deserialized, so Reporter stays
            // unset.
            if (!string.IsNullOrEmpty(reporter))
            {
                Reporter = LannoDorMvxJsonConverter.Deserialize<User>(reporter);
            }

            var reviewer = parameter.Get("reviewer");
            if (!string.IsNullOrEmpty(reviewer))
            {
                Reviewer = LannoDorMvxJsonConverter.Deserialize<User>(reviewer);
            }
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // The report comes from the context manager's in-memory set, keyed by the id parsed in
            // Prepare.
            DailyReport = _contextManager.DailyReports.Get(_dailyReportId);
        }
    }
}
