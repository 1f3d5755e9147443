/*
 * Modal asking whether to skip the running global sync. It returns a ReturnParams whose SkipSync
 * flag is true on Approve and false on Cancel. The constructor subscribes to the global sync
 * status stream, and each update rewrites StatusLabel. Initialize takes the first value from that
 * same stream, loads the project it names and fills in the title and project name. InitCommands
 * wraps Approve and Cancel as async commands that close the modal with the chosen result.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using Extensions;
using MvvmCross;
using MvvmCross.Localization;
using LannoDor.Core.Interfaces;


namespace LannoDor.Core.ViewModels.Modals
{
    public class SkipSyncModalViewModel : BaseViewModel<Guid, SkipSyncModalViewModel.ReturnParams>
    {
        private readonly IProjectService _projectService;
        private readonly IGlobalSyncService _globalSync;
        private readonly IMvxTextProvider _mvxTextProvider;

        private string _statusLabel;
        public string StatusLabel { get => _statusLabel;
            set => SetProperty(ref _statusLabel, value); }
        
        private string _titleLabel;
        public string TitleLabel { get => _titleLabel;
            set => SetProperty(ref _titleLabel, value); }

        private string _projectName;
        public string ProjectName { get => _projectName;
            set => SetProperty(ref _projectName, value); }

        public class ReturnParams
        {
            public bool SkipSync { get; set; }
        }

        public ICommand CancelCommand { get; private set; }
        public ICommand ApproveCommand { get; private set; }

        public SkipSyncModalViewModel(IProjectService projectService, IGlobalSyncService globalSync)
        {
            _projectService = projectService;
            _globalSync = globalSync;
            _mvxTextProvider = Mvx.IoCProvider!.Resolve<IMvxTextProvider>();
            // Every status value from the stream goes to UpdateLabels.
            Observe(globalSync.GetAndObserveGlobalSyncStatus(), UpdateLabels);
        }

        public override void Prepare(Guid projectId)
        {
            base.Prepare(projectId);
        }

        public override async Task Initialize()
        {
            await base.Initialize();
            // The project comes from the ProjectId on the current sync status, not from the Guid
            // passed to Prepare.
            var projectModal = await _globalSync.GetAndObserveGlobalSyncStatus().FirstOrDefaultAsync();
            var project = await _projectService.GetSimpleProject(projectModal.ProjectId);
            // The localized title is a format string that takes the project name.
            TitleLabel = string.Format(_mvxTextProvider.GetText("skipsync_title"), project.Name);
            ProjectName = project.Name;


        }

        protected override void InitCommands()
        {
            base.InitCommands();
            ApproveCommand = CommandFactory.CreateAsyncCommand(Approve);
            CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
        }

        private async Task Approve()
        {
            await Close(new ReturnParams { SkipSync = true });
        }

        private async Task Cancel()
        {
            await Close(new ReturnParams { SkipSync = false });
        }

        /// <summary>
        /// Maps the sync state to status text. Finalizing has its own text, InProgress shows
        /// CumulativeCount over GlobalTotal as a percentage, Completed shows 100 percent, and
        /// InError or Offline clear the label. Any other state leaves the label unchanged.
        /// </summary>
        private void UpdateLabels(SyncStatus status)
        {
            switch (status.State)
            {
                case SyncState.Finalizing:
                    StatusLabel = _mvxTextProvider.GetText("syncstatus_finalizing");
                    break;

                case SyncState.InProgress:
                    // Checking for a positive total avoids dividing by zero. With no total yet,
                    // the label shows 0 percent.
                    if (status.GlobalTotal > 0)
                    {
                        var progress = status.CumulativeCount / status.GlobalTotal;
                        // The P0 format multiplies the value by 100 and shows it with no decimals.
                        StatusLabel = string.Format(_mvxTextProvider.GetText("syncstatus_popover_progress"), $"{progress:P0}");
                    }
                    else
                    {
                        StatusLabel = string.Format(_mvxTextProvider.GetText("syncstatus_popover_progress"), $"{0:P0}");
                    }
                    break;
                case SyncState.Completed:
                    StatusLabel = string.Format(_mvxTextProvider.GetText("syncstatus_popover_progress"), $"{1:P0}");
                    break;
                case SyncState.InError:
                case SyncState.Offline:
                    StatusLabel = "";
                    break;
            }

        }
    }
}
