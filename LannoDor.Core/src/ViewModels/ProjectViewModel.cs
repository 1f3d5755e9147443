/*
 * Wraps a project and its organization as a selectable list item, and keeps two live values about
 * sync: whether this project is syncing now, and when it last synced successfully. The constructor
 * subscribes to the global sync status stream. For each status it looks up the project's sync
 * record through the project sync service, then applies the status and date together. The
 * subscription is held in the composite disposable, which ViewDestroy releases.
 */
using System;
using System.Linq;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Browse;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels
{
    public class ProjectViewModel : SelectableItemViewModel, IReadOnlyItem
    {
        private readonly IProjectSyncService _projectSyncService;

        public ProjectViewModel(Project project, Organization organization, IProjectSyncService projectSyncService,
            IGlobalSyncService globalSyncService)
        {
            _projectSyncService = projectSyncService;

            Project = project;
            Organization = organization;

            // Every sync status event refreshes this project's last successful sync date, and the
            // spinner only shows while the current sync is for this project. Lookups run one after
            // another, so results are applied in the order the statuses arrived.
            globalSyncService.GetAndObserveSyncStatus()
                .Select(syncStatus => Observable.FromAsync(() => GetProjectSyncDate(syncStatus, project.Id)))
                .Concat()
                .Subscribe(
                    tuple =>
                    {
                        LastSyncDate = tuple.Item2;
                        // A status for another project, or one whose state is not InProgress,
                        // turns IsSyncing off.
                        IsSyncing = tuple.Item1.ProjectId == project.Id &&
                                            tuple.Item1.State == SyncState.InProgress;
                    })
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so this already exists when the
        /// constructor calls DisposeWith.
        /// </summary>
        private CompositeDisposable _disposable = new CompositeDisposable ();

        private Project _project;

        public Project Project
        {
            get { return _project; }
            set
            {
                _project = value;
                RaisePropertyChanged();
            }
        }


        private Organization _organization;

        public Organization Organization
        {
            get { return _organization; }
            set
            {
                _organization = value;
                RaisePropertyChanged();
            }
        }

        private bool _isSyncing;

        public bool IsSyncing
        {
            get => _isSyncing;
            set => SetProperty(ref _isSyncing, value);
        }

        private DateTimeOffset? _lastSyncDate;
        public DateTimeOffset? LastSyncDate
        {
            get => _lastSyncDate;
            set => SetProperty(ref _lastSyncDate, value);
        }

        public bool IsReadOnly => Project.IsReadOnly;

        public override void ViewDestroy(bool viewFinishing = true)
        {
            base.ViewDestroy(viewFinishing);

            // Disposing ends the sync subscription, so LastSyncDate and IsSyncing stop updating
            // once the view is destroyed.
            _disposable?.Dispose();
        }

        private async Task<(SyncStatus, DateTimeOffset?)> GetProjectSyncDate(SyncStatus status, Guid projectId)
        {
            // Queried on every status event, whichever project the event concerns, so the date is
            // reloaded even when another project's sync changes.
            var projectSync = await _projectSyncService.GetProjectSync(projectId, ProjectSyncType.Sync);

            // A null status is replaced with an Unknown status for this project, so the subscriber
            // can read ProjectId and State directly. Unknown is not InProgress, so IsSyncing ends
            // up false.
            return (status ?? new SyncStatus(projectId, SyncState.Unknown, null), projectSync.LastSuccessfullSync);
        }
    }
}
