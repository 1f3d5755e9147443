/*
 * Backs the confirm dialog shown before a daily report is submitted or committed. Prepare copies
 * the navigation parameters. Initialize then turns the missing-section flags into a
 * comma-separated list of localized names. The title, message and button text switch between
 * submit and commit wording depending on whether a reviewer exists. Done closes with true and
 * Cancel with false, so the caller learns whether the user confirmed.
 */
using System.Text;
using System.Windows.Input;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.ViewModels.DailyReports.Modals
{
    public class DailyReportConfirmViewModel : BaseViewModel<DailyReportConfirmViewModel.NavigationParams, bool>
    {
        private bool _hasReviewer;
        private bool _hasMissingFields;
        private string _labelMissingFieldsValues;

        /// <summary>
        /// Bit flags of the sections still empty, taken from the navigation parameters and read
        /// only by Initialize.
        /// </summary>
        private DailyReportSection _missingSections;

        public bool HasReviewer
        {
            get => _hasReviewer;
            set => SetProperty(ref _hasReviewer, value);
        }

        public bool HasMissingFields
        {
            get => _hasMissingFields;
            set => SetProperty(ref _hasMissingFields, value);
        }

        public string LabelMissingFieldsValues
        {
            get => _labelMissingFieldsValues;
            set => SetProperty(ref _labelMissingFieldsValues, value);
        }

        private bool Submit { get; set; }

        public string LabelTitle => HasReviewer ? Localize("daily_report_submit") : Localize("daily_report_commit");

        public string LabelMessage => HasReviewer ? Localize("daily_report_once_submitted") : Localize("daily_report_once_committed");

        public string ButtonConfirmText => HasReviewer ? Localize("submit") : Localize("commit");

        public ICommand CancelCommand { get; private set; }
        public ICommand DoneCommand { get; private set; }

        /// <summary>
        /// MvvmCross calls Prepare before Initialize, so _missingSections is already filled when
        /// Initialize builds the label.
        /// </summary>
        public override void Prepare(NavigationParams @params)
        {
            base.Prepare(@params);

            HasReviewer = @params.HasReviewer;
            _missingSections = @params.MissingSections;
            Submit = @params.Submit;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // Zero means no flag is set, which hides the missing-fields area.
            HasMissingFields = _missingSections != 0;

            // Sections are checked in a fixed order, and every name after the first is preceded by
            // ", ". For example, Equipment plus Visitors gives the equipment text, then ", ", then
            // the visitors text.
            StringBuilder sb = new StringBuilder();

            // HasFlag is true only when every bit of the tested flag is also set in
            // _missingSections.
            if (_missingSections.HasFlag(DailyReportSection.Workforce))
            {
                sb.Append(Localize("workforce"));
            }

            if (_missingSections.HasFlag(DailyReportSection.Equipment))
            {
                sb.Append(sb.Length > 0 ? ", " : string.Empty);
                sb.Append(Localize("equipment"));
            }

            if (_missingSections.HasFlag(DailyReportSection.Documents))
            {
                sb.Append(sb.Length > 0 ? ", " : string.Empty);
                sb.Append(Localize("observations"));
            }

            if (_missingSections.HasFlag(DailyReportSection.Photos))
            {
                sb.Append(sb.Length > 0 ? ", " : string.Empty);
                sb.Append(Localize("photos"));
            }

            if (_missingSections.HasFlag(DailyReportSection.Datasheets))
            {
                sb.Append(sb.Length > 0 ? ", " : string.Empty);
                sb.Append(Localize("documents"));
            }

            if (_missingSections.HasFlag(DailyReportSection.HealthSafetyEvent))
            {
                sb.Append(sb.Length > 0 ? ", " : string.Empty);
                sb.Append(Localize("health_safety"));
            }

            if (_missingSections.HasFlag(DailyReportSection.Visitors))
            {
                sb.Append(sb.Length > 0 ? ", " : string.Empty);
                sb.Append(Localize("visitors"));
            }

            // Shipment appears under the delivery label.
            if (_missingSections.HasFlag(DailyReportSection.Shipment))
            {
                sb.Append(sb.Length > 0 ? ", " : string.Empty);
                sb.Append(Localize("delivery"));
            }

            // Setting the text through the property raises the change notification, so the view
            // picks up the list after the async Initialize.
            LabelMissingFieldsValues = sb.ToString();
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            DoneCommand = CommandFactory.CreateAsyncCommand(Done);
            CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
        }

        private Task Done() => Close(true);

        private Task Cancel() => Close(false);

        /// <summary>
        /// Input for the dialog: the wording choice, the missing sections and the submit flag.
        /// </summary>
        public class NavigationParams
        {
            public bool Submit { get; set; }
            public bool HasReviewer { get; set; }
            public DailyReportSection MissingSections { get; set; }
        }
    }
}
