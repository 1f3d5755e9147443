/*
 * Screen model for a project's offline items. The constructor subscribes to the project browse
 * service and the download service, so context info, multi-selection state, the select-all label,
 * the search query, the downloading count and the error flag follow their streams. StartAsync then
 * switches the browse service to the offline context for ProjectId. Items is the browse service's
 * own observable list, so commands act on it directly. Removing items deletes their downloads
 * while all downloads are suspended, then drops the successful ones from the list. Sync runs a
 * global project sync guarded by SyncInProgress, which also drives SyncCommand's can-execute
 * state.
 */
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Interfaces;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Browse
{
    public class OfflineItemsViewModel : BaseBrowseViewModel
    {
        public string SyncProgressWarningMessage => Localize(SyncProgressWarningKey);

        private bool _syncInProgress;
        public bool SyncInProgress
        {
            get => _syncInProgress;
            set
            {
                // Can-execute is re-evaluated only on a real change, which keeps the sync command
                // disabled for exactly the time a sync runs.
                if(SetProperty(ref _syncInProgress, value))
                {
                    SyncCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand SyncCommand { get; private set; }

        /// <summary>
        /// WPF gets its own warning text, and every other platform uses the iOS key.
        /// </summary>
        private string SyncProgressWarningKey => DeviceInfo.IsWPF() ? "syncing_progress_warning_wpf" : "syncing_progress_warning_ios";

        private readonly DocumentDownloadService _documentDownloadService;
        private readonly IPlatformDownloadService _platformDownloadService;
        private readonly IProjectSyncService _projectSyncService;
        private readonly GlobalSyncService _globalSync;
        private readonly IAsyncAlert _asyncAlert;

        public OfflineItemsViewModel(
            DocumentDownloadService documentDownloadService,
            IPlatformDownloadService platformDownloadService,
            IProjectBrowseService projectBrowseService,
            IProjectSyncService projectSyncService,
            GlobalSyncService globalSync,
            IAsyncAlert asyncAlert)
            : base(projectBrowseService)
        {
            _documentDownloadService = documentDownloadService;
            _platformDownloadService = platformDownloadService;
            _projectSyncService = projectSyncService;
            _globalSync = globalSync;
            _asyncAlert = asyncAlert;

            Observe(_projectBrowseService.GetAndObserveCurrentContextInfo(), contextInfo => CurrentContextInfo = contextInfo);

            Observe(_projectBrowseService.GetAndObserveMultiSelectionActivated(), multiSelectActivated => MultiSelectionActivated = multiSelectActivated);

            Observe(_projectBrowseService.GetAndObserveAnyItemSelected(), anyItemSelected =>
            {
                LabelForSelectUnselectToggle = anyItemSelected ? Localize("multiselection_unselect_all") : Localize("multiselection_select_all");
            });

            // Only root-level progress events refresh HasErrors, whose value is recomputed from
            // Items on each read.
            this.Observe(_documentDownloadService.ObserveProgressChanged().Where(d => d.IsRoot), _ =>
            {
                RaisePropertyChanged(nameof(HasErrors));
            });

            Observe(_projectBrowseService.GetAndObserveSearchQuery(), (searchQuery) => SearchQuery = searchQuery);

            Observe(_documentDownloadService.ObserveCurrentlyDownloadingCount(), currentlyDownloadingCount =>
            {
                // The count stream covers all projects, keyed by project id, so values for other
                // projects are ignored.
                if (currentlyDownloadingCount.Key == ProjectId)
                {
                    CurrentlyDownloadingCount = currentlyDownloadingCount.Value;
                }
            });
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            // Can-execute is false while a sync runs, and SyncInProgress's setter re-raises it.
            SyncCommand = CommandFactory.CreateAsyncCommand(Sync, () => !SyncInProgress);
        }

        private async Task Sync()
        {
            // Returns at once if a sync is already running, so two syncs never overlap through
            // this view model.
            if (SyncInProgress)
            {
                return;
            }

            try
            {
                SyncInProgress = true;

                using (Progress(true, false, "progress_loading"))
                {
                    await _globalSync.SyncProject(ProjectId, true);
                }
            }
            finally
            {
                // Reset in finally so a failed sync does not leave the command disabled.
                SyncInProgress = false;
            }
        }

        public override async Task StartAsync()
        {
            await base.StartAsync();
            // The cancellation disposable joins Subscriptions, so disposing them cancels the
            // context switch if it is still running.
            var cancelObject = new CancellationDisposable();
            cancelObject.DisposeWith(Subscriptions);
            await _projectBrowseService.ChangeToOfflineContext(cancelObject.Token, ProjectId);
            // Raised after the switch so bindings read HasErrors against the offline item list
            // that was just loaded.
            await RaisePropertyChanged(nameof(HasErrors));
        }

        /// <summary>
        /// False for an empty list, and true as soon as one item has all its remaining documents
        /// failed.
        /// </summary>
        public bool HasErrors => Items.Any(p => p.HasFailed);

        private bool _multiSelectionActivated;
        public bool MultiSelectionActivated
        {
            get => _multiSelectionActivated;
            set => SetProperty(ref _multiSelectionActivated, value);
        }

        private string _labelForSelectUnselectToggle;
        public string LabelForSelectUnselectToggle
        {
            get => _labelForSelectUnselectToggle;
            set => SetProperty(ref _labelForSelectUnselectToggle, value);
        }

        private string _searchQuery;
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // Only a new value closes side views and pushes the query to the service. When the
                // service's stream echoes the same query back, SetProperty returns false and
                // nothing is sent again.
                if (SetProperty(ref _searchQuery, value))
                {
                    CloseSideViews();
                    _projectBrowseService.UpdateSearchQuery(CancellationToken.None, value).FireAndForget();
                }
            }
        }

        private int _currentlyDownloadingCount;
        public int CurrentlyDownloadingCount
        {
            get => _currentlyDownloadingCount;
            set => SetProperty(ref _currentlyDownloadingCount, value);
        }

        private ContextInfo _currentContextInfo;
        public ContextInfo CurrentContextInfo
        {
            get => _currentContextInfo;
            set => SetProperty(ref _currentContextInfo, value);
        }

        public ObservableList<SelectableOfflineItemViewModel> Items => _projectBrowseService.GetObservableOfflineItems();

        private ICommand _folderContextMenu;
        /// <summary>
        /// Created lazily on first read, it opens the folder menu popover for the sender with
        /// AtRoot set to true.
        /// </summary>
        public ICommand FolderContextMenu => _folderContextMenu ?? (_folderContextMenu = new
            MvxCommand<object>(sender => ShowPopoverViewModel<FolderViewMenuViewModel>(sender, new { AtRoot = true }), null));

        private ICommand _retryDownload;
        /// <summary>
        /// Forces a retry of every download in the current project.
        /// </summary>
        public ICommand RetryDownload => _retryDownload ?? (_retryDownload = new MvxAsyncCommand(() => _documentDownloadService.ForceRetryAllDownloads(ProjectId)));

        private ICommand _enableMultiSelect;
        public ICommand EnableMultiSelect => _enableMultiSelect ?? (_enableMultiSelect = new MvxAsyncCommand(async () =>
        {
            // Side views are closed before multi-selection starts. MultiSelectionActivated itself
            // is updated by the service's stream, not here.
            CloseSideViews();
            await _projectBrowseService.SetMultiSelectionActivated(true);
        }));

        private ICommand _disableMultiSelect;
        public ICommand DisableMultiSelect => _disableMultiSelect ?? (_disableMultiSelect = new MvxAsyncCommand(async () =>
        {
            await _projectBrowseService.SetMultiSelectionActivated(false);
        }));

        private bool _selectAllToggleValue;
        public bool SelectAllToggleValue
        {
            get => _selectAllToggleValue;
            set
            {
                // When the value is unchanged, a notification is still raised so the bound toggle
                // is pushed back to the stored value.
                if (!SetProperty(ref _selectAllToggleValue, value))
                {
                    RaisePropertyChanged();
                }
            }
        }

        private ICommand _toggleSelectUnselectAll;
        public ICommand ToggleSelectUnselectAll => _toggleSelectUnselectAll ?? (_toggleSelectUnselectAll = new MvxAsyncCommand(async () =>
        {
            // The service decides the new state and returns it, and the toggle then mirrors that
            // result.
            SelectAllToggleValue = await _projectBrowseService.ToggleSelectUnselectAll();
        }));

        private ICommand _removeItemFromOffline;
        public ICommand RemoveItemFromOffline => _removeItemFromOffline ?? (_removeItemFromOffline = new MvxAsyncCommand<SelectableOfflineItemViewModel>(async (item) =>
        {
            // Deletes a single item, then refreshes the service's context info.
            await DeleteDownloadedItems(new[] { item });
            await _projectBrowseService.UpdateContextInfo();
        }));

        private ICommand _removeItemsFromOffline;
        public ICommand RemoveItemsFromOffline => _removeItemsFromOffline ?? (_removeItemsFromOffline = new MvxAsyncCommand(async () =>
        {
            var itemsSelected = Items.Where(x => x.Selected).ToList();
            // An empty selection only shows an alert, so multi-selection stays active and nothing
            // is deleted.
            if (itemsSelected.Count == 0)
            {
                await _asyncAlert.ShowSystem(Localize("offline_dialog_title"), Localize("multiselection_no_item_selected"), Localize("ok"));
                return;
            }

            // Multi-selection is turned off before deleting, and the selected items were already
            // captured in a list above.
            await _projectBrowseService.SetMultiSelectionActivated(false);
            await DeleteDownloadedItems(itemsSelected);
            await _projectBrowseService.UpdateContextInfo();
        }));

        private ICommand _itemSelected;
        public ICommand ItemSelected => _itemSelected ?? (_itemSelected = new MvxCommand<SelectableItemViewModel>(item =>
        {
            // Taps toggle selection only in multi-selection mode, and otherwise this command does
            // nothing.
            if (_multiSelectionActivated)
            {
                item.Toggle();
            }
        }));

        /// <summary>
        /// Deletes each item's download in turn while holding a progress indicator and a suspension
        /// of all platform downloads, both released together after the loop. The list is updated
        /// afterwards: successful items leave Items, and each failure shows an error alert that is
        /// not awaited, so several failures do not block one another. Each item must appear once,
        /// since Dictionary.Add throws on a repeated key.
        /// </summary>
        private async Task DeleteDownloadedItems(IEnumerable<SelectableOfflineItemViewModel> items)
        {
            var results = new Dictionary<SelectableOfflineItemViewModel, DocumentDownloadResult>();
            var progressDisposable = Progress(false, true, "loading_please_wait");

            var suspensionDisposable = await _platformDownloadService.SuspendAllDownloads();
            var progressAndSuspensionDisposable = new CompositeDisposable(progressDisposable, suspensionDisposable);
            using (progressAndSuspensionDisposable)
            {
                foreach (var item in items)
                {
                    var result = await _documentDownloadService.DeleteDownloadedItemIfNeeded(item.OfflineItem.Id);
                    results.Add(item, result);
                }
            }

            foreach (var result in results)
            {
                if (result.Value.IsSuccessful)
                {
                    Items.Remove(result.Key);
                }
                else
                {
                    _asyncAlert.ShowSystem(Localize("error"), Localize(result.Value.ErrorMessage), Localize("ok")).FireAndForget();
                }
            }

            // Failed and removed items change what HasErrors sees, so it is re-evaluated.
            await RaisePropertyChanged(nameof(HasErrors));
        }

        public string BackText => Localize("projects");

        public override void Close(string context = null)
        {
            CloseSideViews();
            base.Close(context);
        }
    }
}
