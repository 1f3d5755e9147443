/*
 * Drives a sync status popup. It subscribes to the global sync service's status stream, and each
 * status it receives sets the bindable sync state and rebuilds the title, description and retry
 * button texts from localized resources. The retry command asks the same service for a manual sync
 * of the project structure and the current project, with the throttle ignored.
 */
using System;
using System.Windows.Input;
using Extensions;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels
{
    public class SyncStatusPopupViewModel : BaseViewModel
    {
        private readonly IGlobalSyncService _globalSync;
        private readonly MvxResxTextProvider _mvxTextProvider;
        private Guid _projectId;
        /// <summary>
        /// Starts as Unknown, so until a status arrives the description is shown and the action
        /// buttons are hidden.
        /// </summary>
        private SyncState _projectSyncState = SyncState.Unknown;
        private string _titleLabel;
        private string _descriptionLabel;
        private string _retryButtonLabel;

        public ICommand RetrySyncCommand { get; private set; }

        #region Bindables
        public SyncState ProjectSyncState
        {
            get => _projectSyncState;
            set
            {
                SetProperty(ref _projectSyncState, value);
                // The two visibility flags have no backing field and are computed from this state,
                // so their change notices must be raised here or bound views keep stale
                // visibility.
                RaisePropertyChanged(nameof(ShowActionButtons));
                RaisePropertyChanged(nameof(ShowDescriptionLabel));
            }
        }
        
        public string TitleLabel { get => _titleLabel; set => SetProperty(ref _titleLabel, value); }
        public string DescriptionLabel { get => _descriptionLabel; set => SetProperty(ref _descriptionLabel, value); }
        public string RetryButtonLabel { get => _retryButtonLabel; set => SetProperty(ref _retryButtonLabel, value); }
        public bool ShowDescriptionLabel => ProjectSyncState != SyncState.Completed;
        /// <summary>
        /// True only for Completed and InError, so every other state hides the buttons.
        /// </summary>
        public bool ShowActionButtons => ProjectSyncState == SyncState.Completed || ProjectSyncState == SyncState.InError;
        #endregion


        public SyncStatusPopupViewModel(IGlobalSyncService globalSync)
        {
            _globalSync = globalSync;
            _mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;

            Observe<SyncStatus>(globalSync.GetAndObserveGlobalSyncStatus(), (status) =>
            {
                ProjectSyncState = status.State;
                UpdateLabels(status);
            });
        }


        protected override void InitCommands()
        {
            base.InitCommands();
            // RetrySyncCommand stays null until this runs.
            RetrySyncCommand = CommandFactory.CreateCommand(RetrySync);
        }

        #region Actions
        private void RetrySync()
        {
            _globalSync.RequestManualSync(syncProjectStructure: true, syncCurrentProject: true, ignoreThrottle: true);
        }

        private void UpdateLabels(SyncStatus status)
        {
            // The last sync time is converted to local time before its date is compared with
            // today. For example, a sync at 09:30 local time today gives the localized "today"
            // text, and a sync on an earlier day gives the short date ("d") in the provider's
            // current language. With no sync date the result is null, which string.Format renders
            // as empty.
            DateTime? lastSyncDate = status.LastSyncDate?.LocalDateTime;
            DateTime? syncIsToday = lastSyncDate?.Date;
            DateTime today = DateTime.Today;
            string lastSyncDateString = (syncIsToday == today) ? _mvxTextProvider.GetText("today") : lastSyncDate?.ToString("d", _mvxTextProvider.CurrentLanguage.DateTimeFormat);

            switch (status.State)
            {
                case SyncState.InProgress:
                    TitleLabel = _mvxTextProvider.GetText("syncstatus_popover_currentlySynchronizing");
                    // With a zero or negative total there is nothing to divide by, so the progress
                    // shows zero percent.
                    if (status.GlobalTotal > 0)
                    {
                        var value = status.CumulativeCount / status.GlobalTotal;
                        // P0 multiplies the ratio by 100 and rounds it to a whole percentage.
                        DescriptionLabel = string.Format(_mvxTextProvider.GetText("syncstatus_popover_progress"), $"{value:P0}");
                    }
                    else
                    {
                        DescriptionLabel = string.Format(_mvxTextProvider.GetText("syncstatus_popover_progress"), $"{0.0:P0}");
                    }
                    RetryButtonLabel = _mvxTextProvider.GetText("tooltip_sync");
                    break;
                case SyncState.Finalizing:
                    TitleLabel = _mvxTextProvider.GetText("syncstatus_popover_currentlySynchronizing");
                    DescriptionLabel = _mvxTextProvider.GetText("syncstatus_finalizing");
                    RetryButtonLabel = _mvxTextProvider.GetText("tooltip_sync");
                    break;
                case SyncState.Completed:
                    // The date slot gets the today text or the short date, and the time slot gets
                    // the short time ("t"). With no last sync both slots are empty.
                    TitleLabel = string.Format(_mvxTextProvider.GetText("syncstatus_popover_lastSync"), lastSyncDateString, lastSyncDate?.ToString("t", _mvxTextProvider.CurrentLanguage));
                    DescriptionLabel = "";
                    RetryButtonLabel = _mvxTextProvider.GetText("tooltip_sync");
                    break;
                case SyncState.Offline:
                    TitleLabel = _mvxTextProvider.GetText("syncstatus_popover_offline");
                    // Unlike the completed case, a missing time falls back to a dash here.
                    DescriptionLabel = string.Format(_mvxTextProvider.GetText("syncstatus_popover_lastSync"), lastSyncDateString, lastSyncDate?.ToString("t", _mvxTextProvider.CurrentLanguage) ?? "-");
                    RetryButtonLabel = _mvxTextProvider.GetText("tooltip_sync");
                    break;
                // Covers InError, Unknown and any other state, so each of them shows the failure
                // title and the retry text.
                default:
                    TitleLabel = _mvxTextProvider.GetText("syncstatus_popover_failed");
                    // With no sync on record, the date slot is blank and the time slot is a dash.
                    DescriptionLabel = status.LastSyncDate == null ? string.Format(_mvxTextProvider.GetText("syncstatus_popover_lastSuccessfullSync"), "", "-") : string.Format(_mvxTextProvider.GetText("syncstatus_popover_lastSuccessfullSync"), lastSyncDateString, lastSyncDate?.ToString("t", _mvxTextProvider.CurrentLanguage));
                    RetryButtonLabel = _mvxTextProvider.GetText("retry_sync_button");
                    break;
            }
        }
        #endregion
    }
}
