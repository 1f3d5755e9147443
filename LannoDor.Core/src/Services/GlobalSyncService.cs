/*
 * Coordinates background and on-demand synchronization for the signed-in account. Each account
 * change stops the periodic timer and, when an account is present, starts it again. While the
 * timer is active, each tick and each manual request runs Sync, which may refresh the project list
 * and the current project and then pushes and pulls shared data in parallel. A per-project sync
 * passes three gates in order: the suspend list, a per-project context that rejects overlapping or
 * throttled runs, and a run lock, so only one InnerSyncProject at a time writes the shared
 * progress and project-id fields. Progress and final states go out as SyncStatus values on a
 * replay subject that keeps the latest one.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public class GlobalSyncService : IDisposable, IGlobalSyncService
    {
        /// <summary>
        /// Options for one Sync pass; timer ticks ask for both the project structure and the
        /// current project, with the throttle respected.
        /// </summary>
        private class SyncParams
        {
            public bool SyncProjectStructure { get; }
            public bool SyncCurrentProject { get; }
            public bool IgnoreThrottle { get; }

            public SyncParams(bool syncProjectStructure, bool syncCurrentProject, bool ignoreThrottle = false)
            {
                SyncProjectStructure = syncProjectStructure;
                SyncCurrentProject = syncCurrentProject;
                IgnoreThrottle = ignoreThrottle;
            }
        }

        /// <summary>
        /// Progress of one project run, kept per entity so that repeated reports for an entity
        /// replace its earlier count instead of adding to it. For example, Photos reporting 10 and
        /// then 25, plus Issues reporting 5, sums to 30, not 40.
        /// </summary>
        private class GlobalSyncProgress
        {
            private readonly Dictionary<SyncEntity, int> _entityProgress;

            public Guid ProjectId { get; }
            public int GlobalTotal { get; }

            public GlobalSyncProgress(Guid projectId, int globalTotal)
            {
                ProjectId = projectId;
                GlobalTotal = globalTotal;
                _entityProgress = new Dictionary<SyncEntity, int>();
            }

            public void UpdateEntityProgress(SyncEntity entity, int currentCount)
            {
                // The indexer overwrites an existing key, where Add would throw on the second
                // report for the same entity.
                _entityProgress[entity] = currentCount;
            }

            public int GetCumulativeCount()
            {
                return _entityProgress.Values.Sum();
            }
        }

        /// <summary>
        /// Minutes; used both as the delay before the first tick and as the interval between ticks.
        /// </summary>
        private const int SyncPeriod = 15;
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Assigning a new disposable disposes the previous one, so restarting the timer tears down
        /// the old pipeline, and assigning null stops it.
        /// </summary>
        private readonly SerialDisposable _timerSubscription = new SerialDisposable();
        private readonly SerialDisposable _busyIndicatorSubscription = new SerialDisposable();

        private readonly IPhotoService _photoService;
        private readonly IAttachmentService _attachmentService;
        private readonly IAnnotationService _annotationService;
        private readonly ISmartlinkService _smartlinkService;
        private readonly IProjectSyncService _projectSyncService;
        private readonly IIssueTrackingService _issueTrackingService;
        private readonly IFavoriteService _favoriteService;
        private readonly IAccountService _accountService;
        private readonly IDailyReportService _dailyReportService;
        private readonly ILoadingOverlay _loadingOverlay;
        private readonly IWorkflowService _workflowService;
        private readonly ISmartPathService _smartPathService;
        private readonly ISheetTextService _textService;
        private readonly IFolderLayerService _folderLayerService;
        private readonly ICustomFormService _customFormService;
        private readonly IConnectivityService _connectivityService;
        private readonly IDatabaseService _db;
        private readonly IFeatureService _featureService;

        /// <summary>
        /// Guards _projectSyncContexts, both in the throttle check and in ResetSyncContexts.
        /// </summary>
        private readonly AsyncLock _projectLock = new AsyncLock();
        /// <summary>
        /// Guards _suspendedProjectIds.
        /// </summary>
        private readonly AsyncLock _suspendLock = new AsyncLock();
        /// <summary>
        /// Serializes InnerSyncProject runs across projects, because they share _globalProgress and
        /// _currentSyncProjectId.
        /// </summary>
        private readonly AsyncLock _projectRunLock = new AsyncLock();
        private readonly ILogger _logger;
        private readonly Subject<bool> _notifyProjectsUpdatedSubject = new Subject<bool>();
        private readonly Subject<SyncParams> _manualExecutionSubject = new Subject<SyncParams>();
        /// <summary>
        /// Not thread-safe by itself; read and written only while _projectLock is held.
        /// </summary>
        private readonly Dictionary<Guid, SyncContext> _projectSyncContexts = new Dictionary<Guid, SyncContext>();
        private readonly List<Guid> _suspendedProjectIds = new List<Guid>();
        /// <summary>
        /// The project most recently passed to SyncProject, set even when that project is
        /// suspended, so that ResumeProjectSync and SyncCurrentProject can target it.
        /// </summary>
        private Guid? _lastProjectId;
        
        /// <summary>
        /// Buffer size 1: a new subscriber receives the latest status at once, which InitStatus
        /// relies on.
        /// </summary>
        private readonly ReplaySubject<SyncStatus> _globalSyncStatusSubject = new ReplaySubject<SyncStatus>(1);
        /// <summary>
        /// The latest run handed out by SyncProject, so SuspendProjectSync can wait for it to
        /// finish.
        /// </summary>
        private Task<bool> _currentProjectSyncTask;
        private SerialDisposable _isConnectedSyncStatusSubscription = new SerialDisposable();
        /// <summary>
        /// Replaced at the start of each run and again once the global total is known.
        /// </summary>
        private GlobalSyncProgress _globalProgress;
        /// <summary>
        /// Every published progress status is stamped with this id rather than with the caller's
        /// project id.
        /// </summary>
        private Guid? _currentSyncProjectId;

        public GlobalSyncService(
            IPhotoService photoService,
            IAttachmentService attachmentService,
            IAnnotationService annotationService,
            ISmartlinkService smartlinkService,
            IAccountService accountService,
            IProjectSyncService projectSyncService,
            IIssueTrackingService issueTrackingService,
            IFavoriteService favoriteService,
            IDailyReportService dailyReportService,
            IWorkflowService workflowService,
            ILoadingOverlay loadingOverlay,
            IFeatureService featureService,
            ISmartPathService smartPathService,
            ISheetTextService textService,
            IFolderLayerService folderLayerService,
            ICustomFormService customFormService,
            IConnectivityService connectivityService,
            IDatabaseService db,
            ILoggerFactory loggerFactory)
        {
            _photoService = photoService;
            _attachmentService = attachmentService;
            _annotationService = annotationService;
            _smartlinkService = smartlinkService;
            _projectSyncService = projectSyncService;
            _issueTrackingService = issueTrackingService;
            _favoriteService = favoriteService;
            _accountService = accountService;
            _dailyReportService = dailyReportService;
            _loadingOverlay = loadingOverlay;
            _workflowService = workflowService;
            _featureService = featureService;
            _smartPathService = smartPathService;
            _textService = textService;
            _folderLayerService = folderLayerService;
            _customFormService = customFormService;
            _connectivityService = connectivityService;
            _db = db;
            _logger = loggerFactory.GetLogger<GlobalSyncService>();

            // The subscription lives until Dispose, so every later account switch restarts the
            // timer.
            accountService.GetAndObserveAccountChanged()
                .Do(HandleAccountChanged)
                .Subscribe()
                .DisposeWith(_subscriptions);

            // Registering these here makes Dispose tear down the timer, the busy indicator and
            // both subjects together.
            _timerSubscription.DisposeWith(_subscriptions);
            _busyIndicatorSubscription.DisposeWith(_subscriptions);
            _notifyProjectsUpdatedSubject.DisposeWith(_subscriptions);
            _manualExecutionSubject.DisposeWith(_subscriptions);

            // Seeds the replay buffer with null so a first FirstAsync in InitStatus completes and
            // sees "no status yet".
            _globalSyncStatusSubject.OnNext(null);
        }

        private void HandleAccountChanged(Account account)
        {
            // Stopping first cancels the old timer's token before a new one is created; a null
            // account leaves no timer running.
            StopSyncTimer();
            if (account != null)
            {
                StartSyncTimer();
            }
        }

        public IObservable<SyncStatus> GetAndObserveSyncStatus(bool trim = true)
        {
            if (!trim)
            {
                // The raw subject, so a subscriber also receives the stored latest value,
                // including the initial null.
                return _globalSyncStatusSubject;
            }
            else
            {
                return _globalSyncStatusSubject.Trim();
            }
        }

        public IObservable<bool> ObserveSyncHasProjectStructureUpdates()
        {
            return _notifyProjectsUpdatedSubject;
        }


        private void StartBusyIndicator()
        {
            // The overlay handle is kept so StopBusyIndicator can dispose it; a second start
            // disposes the first handle before storing the new one.
            _busyIndicatorSubscription.Disposable = _loadingOverlay.Show(true, false);
        }

        private void StopBusyIndicator()
        {
            _busyIndicatorSubscription.Disposable = null;
        }

        /// <summary>
        /// The subject is only merged into the pipeline built by StartSyncTimer, so a request made
        /// while no timer subscription exists reaches no Sync call.
        /// </summary>
        public void RequestManualSync(bool syncProjectStructure, bool syncCurrentProject = false, bool ignoreThrottle = false)
        {
            _manualExecutionSubject.SafeOnNext(new SyncParams(syncProjectStructure, syncCurrentProject, ignoreThrottle));
        }

        /// <summary>
        /// The same untrimmed subject that GetAndObserveSyncStatus(false) returns.
        /// </summary>
        public virtual IObservable<SyncStatus> GetAndObserveGlobalSyncStatus()
            => _globalSyncStatusSubject;

        public async Task<bool> SyncProject(Guid projectId, bool ignoreThrottle = false)
        {
            using (await _suspendLock.LockAsync())
            {
                // A suspended project is not synced, but it is still remembered as the last
                // project so that resuming it triggers a sync.
                if (_suspendedProjectIds.Contains(projectId))
                {
                    _lastProjectId = projectId;
                    return false;
                }
            }

            // True only when switching from another project: last A then B gives true, A again
            // gives false, and the first call ever gives false.
            var resetTextSyncStatus = _lastProjectId != null && _lastProjectId != projectId;
            _lastProjectId = projectId;

            // With ignoreThrottle a zero window is used, so only an in-progress run of the same
            // project can block the call.
            _currentProjectSyncTask = SyncWithContextConstraints(_projectLock, ignoreThrottle ? TimeSpan.Zero : Constants.Sync.ProjectSyncThrottle,
                () => GetProjectSyncContext(projectId),
                async () =>
                {
                    // Runs for different projects share the progress and project-id fields, so
                    // they run one at a time.
                    using (await _projectRunLock.LockAsync())
                    {
                        return await InnerSyncProject(projectId, resetTextSyncStatus);
                    }
                });

            // Concurrent callers overwrite the field; it always points at the most recently
            // started run.
            return await _currentProjectSyncTask;
        }

        /// <summary>
        /// The check and the in-progress flag are set inside one lock, so two callers can never
        /// both start the same context; the handler itself runs outside the lock, so other projects
        /// can be checked meanwhile. The finally block clears the flag even when the handler
        /// throws. LastSync advances only on success, so a failed run can be retried at once. With
        /// a 5-minute throttle, a call 3 minutes after a success returns false, and a call 6
        /// minutes after it proceeds.
        /// </summary>
        private async Task<bool> SyncWithContextConstraints(AsyncLock contextLock, TimeSpan throttle, Func<SyncContext> contextProvider, Func<Task<bool>> syncHandler)
        {
            SyncContext context;

            using (await contextLock.LockAsync())
            {
                context = contextProvider.Invoke();

                if (context.IsInProgress || DateTime.Now < context.LastSync.Add(throttle))
                {
                    return false;
                }

                context.IsInProgress = true;
            }

            var success = false;
            try
            {
                success = await syncHandler();
                return success;            
            }
            finally
            {
                using (await contextLock.LockAsync())
                {
                    context.IsInProgress = false;

                    if (success)
                    {
                        context.LastSync = DateTime.Now;
                    }
                }
            }
        }


        /// <summary>
        /// Creates a context on first use per project; callers must hold _projectLock because the
        /// dictionary is shared.
        /// </summary>
        private SyncContext GetProjectSyncContext(Guid projectId)
        {
            if (_projectSyncContexts.ContainsKey(projectId))
            {
                return _projectSyncContexts[projectId];
            }

            var projectSyncContext = new SyncContext();
            _projectSyncContexts.Add(projectId, projectSyncContext);
            return projectSyncContext;
        }

        private async Task<bool> InnerSyncProject(Guid projectId, bool resetTextSyncStatus)
        {
            try
            {
                var account = _accountService.Account;

                // Set before any status is published, because UpdateGlobalSyncStatus reads it.
                _currentSyncProjectId = projectId;
                _textService.CancelRunningSyncTask(resetTextSyncStatus);
                // A zero-total progress object exists from here on, so the catch block can report
                // counts even if the metadata calls throw.
                _globalProgress = new GlobalSyncProgress(projectId, 0);

                // Step 1: Get project and smartpath metadata
                var projectMetadata = await _projectSyncService.GetProjectSync(projectId, ProjectSyncType.Data);
                var smartPathMetadata = await _projectSyncService.GetProjectSync(projectId, ProjectSyncType.SmartPath);

                // Row versions act as change cursors for the metadata and download calls; setting
                // one to null below asks for everything.
                byte[] projectRowVersion = projectMetadata.RowVersion;
                byte[] smartPathRowVersion = smartPathMetadata.RowVersion;

                // Step 2: Get sync metadata from both sources
                var projectSyncMetadata = await _projectSyncService.GetProjectSyncMetadata(projectId, projectRowVersion);
                var smartPathSyncMetadata = await _smartPathService.GetSyncMetadata(projectId, smartPathRowVersion);

                // With no payload while offline, the run counts as successful, so LastSync
                // advances and the throttle applies to the next attempt.
                if (projectSyncMetadata.Payload == null && !_connectivityService.IsConnected)
                {
                    await UpdateGlobalSyncStatus(projectId, 0, 0, SyncState.Offline);
                    return true;
                }

                // With no payload while online, the run reports InError and returns false, so it
                // can be retried without the throttle wait.
                if (projectSyncMetadata.Payload == null)
                {
                    await UpdateGlobalSyncStatus(projectId, 0, 0, SyncState.InError);
                    return false;
                }

                // Handle full sync scenarios
                if (projectSyncMetadata.Payload?.ForceFullSync == true)
                {
                    projectRowVersion = null;
                    await _projectSyncService.CleanupForFullSync(account, projectId);
                    projectSyncMetadata = await _projectSyncService.GetProjectSyncMetadata(projectId, null);
                }

                if (smartPathSyncMetadata.Payload?.ForceFullSync == true)
                {
                    smartPathRowVersion = null;
                    await _smartPathService.CleanupForFullSync(account, projectId);
                    smartPathSyncMetadata = await _smartPathService.GetSyncMetadata(projectId, null);
                }

                // Use the full sync counts for entities that require a full sync
                if (projectSyncMetadata.Payload?.Entities.Any(e => e.FullSync) == true)
                {
                    var smartPathFullSyncMetadata = await _projectSyncService.GetProjectSyncMetadata(projectId, null);
                    foreach (var entitySummary in projectSyncMetadata.Payload.Entities.Where(e => e.FullSync))
                    {
                        var smartPathEntity = smartPathFullSyncMetadata.Payload.Entities.FirstOrDefault(e => e.Name == entitySummary.Name);
                        entitySummary.Count = smartPathEntity?.Count ?? 0;
                    }
                }

                // Set global total for progress tracking
                var globalTotal = CalculateGlobalTotal(projectSyncMetadata.Payload, smartPathSyncMetadata.Payload);
                _globalProgress = new GlobalSyncProgress(projectId, globalTotal);

                await UpdateGlobalSyncStatus(projectId, 0, globalTotal, SyncState.InProgress);

                // Sync project data, then smartpath data
                await _projectSyncService.SyncProject(account, projectId, projectSyncMetadata.Payload, projectRowVersion, OnEntityProgressUpdate);
                await _smartPathService.SyncDown(projectId, smartPathSyncMetadata.Payload, smartPathRowVersion, OnEntityProgressUpdate, 
                    (count, total) => _projectSyncService.LocalizeSyncStatus("syncstatus_smartpath_data", count, total));

                // Reports the count equal to the total, since both phases finished.
                await UpdateGlobalSyncStatus(projectId, globalTotal, globalTotal, SyncState.Completed);

                // Not awaited: the run's result and the run lock do not wait for these downloads.
                SyncProjectRelatedData(projectId).FireAndForget();

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Global sync of project {projectId} failed: {e}", e);

                // Reports how far the run got; for example, 35 of 80 if the smartpath phase failed
                // after the project phase reported 35.
                await UpdateGlobalSyncStatus(projectId, _globalProgress.GetCumulativeCount(), _globalProgress.GlobalTotal, SyncState.InError);
                return false;
            }
        }

        /// <summary>
        /// Writes the shared _globalProgress, which is one reason runs hold _projectRunLock.
        /// </summary>
        private async Task OnEntityProgressUpdate(Guid projectId, int entityCount, int entityTotal, SyncEntity entity)
        {
            _globalProgress.UpdateEntityProgress(entity, entityCount);
            var cumulativeCount = _globalProgress.GetCumulativeCount();

            await UpdateGlobalSyncStatus(projectId, cumulativeCount, _globalProgress.GlobalTotal, SyncState.InProgress);
        }

        /// <summary>
        /// Null-safe: a missing payload or entity list contributes 0 to the total.
        /// </summary>
        private int CalculateGlobalTotal(SyncMetadata projectMetadata, SyncMetadata smartPathMetadata)
        {
            var projectTotal = projectMetadata?.Entities?.Sum(e => e.Count) ?? 0;
            var smartPathTotal = smartPathMetadata?.Entities?.Sum(e => e.Count) ?? 0;
            return projectTotal + smartPathTotal;
        }

        private async Task UpdateGlobalSyncStatus(Guid projectId, int cumulativeCount, int globalTotal, SyncState state)
        {
            // Reads the stored sync record on every update, so each status carries the current
            // last-successful-sync date.
            var syncReference = await _projectSyncService.GetProjectSync(projectId, ProjectSyncType.Data);
            var lastSyncDate = syncReference.LastSuccessfullSync;

            // Per-entity fields stay zero; only the cumulative count and the total describe
            // progress, and Guid.Empty appears only if no run has set the project id.
            _globalSyncStatusSubject.OnNext(new SyncStatus(_currentSyncProjectId ?? Guid.Empty, state, lastSyncDate, SyncEntity.None, 0, 0, cumulativeCount, globalTotal));
        }

        /// <summary>
        /// The six downloads run concurrently; the returned task completes when all of them have
        /// finished.
        /// </summary>
        private Task SyncProjectRelatedData(Guid projectId)
        {
            return Task.WhenAll(
                _textService.SyncSheetTextForOnlineDocuments(projectId),
                _photoService.SyncDown(projectId),
                _folderLayerService.SyncDown(projectId),
                _dailyReportService.SyncDown(projectId),
                _workflowService.SyncDown(projectId),
                _customFormService.SyncDown(projectId)
            );
        }

        /// <summary>
        /// The first tick comes SyncPeriod minutes after start, then every SyncPeriod minutes.
        /// SelectMany starts a Sync for each tick or manual request without waiting for the
        /// previous one, so passes can overlap. The shared token is cancelled when this pipeline is
        /// replaced or stopped.
        /// </summary>
        private void StartSyncTimer()
        {
            var cancellationSource = new CancellationTokenSource();

            _timerSubscription.Disposable = new CompositeDisposable(
                Observable
                    .Timer(DateTimeOffset.Now.AddMinutes(SyncPeriod), TimeSpan.FromMinutes(SyncPeriod))
                    .Select(_ => new SyncParams(true, true))
                    .Merge(_manualExecutionSubject)
                    .SelectMany(async syncParams =>
                    {
                        await Sync(cancellationSource.Token, syncParams);
                        return Unit.Default;
                    })
                    .LogException()
                    .Subscribe(),
                Actions.ToDisposable(() =>
                {
                    // Cancel comes before Dispose, so any running pass sees cancellation before
                    // the source is released.
                    cancellationSource.Cancel();
                    cancellationSource.Dispose();
                })
            );
        }

        public void StopSyncTimer()
        {
            _timerSubscription.Disposable = null;
        }

        /// <summary>
        /// The busy indicator covers the whole pass and is removed in the finally block, even on
        /// failure. Cancellation is only checked between steps and is not passed to the project
        /// calls. SyncAdditionalData runs whether or not the project structure is synced.
        /// </summary>
        private async Task Sync(CancellationToken ct, SyncParams syncParams)
        {
            StartBusyIndicator();
            try
            {
                if (syncParams.SyncProjectStructure)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    var hasUpdated = await _projectSyncService.SyncProjectList(syncParams.IgnoreThrottle);

                    if (!ct.IsCancellationRequested && syncParams.SyncCurrentProject)
                    {
                        await SyncCurrentProject(syncParams.IgnoreThrottle);
                    }

                    // Listeners are told whether the project list changed, and this happens after
                    // the current-project sync has finished.
                    _notifyProjectsUpdatedSubject.OnNext(hasUpdated);
                }

                await SyncAdditionalData(ct);
            }
            finally
            {
                StopBusyIndicator();
            }
        }

        /// <summary>
        /// All eleven tasks start together with no order among them; for example, the annotation
        /// upload and download run concurrently.
        /// </summary>
        private Task SyncAdditionalData(CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            return Task.WhenAll(
                _accountService.RefreshAccount(),
                _photoService.CheckAndUploadPendings(),
                _attachmentService.UploadPendings(),
                _annotationService.SyncUp(),
                _issueTrackingService.SyncUp(),
                _dailyReportService.SyncUp(),
                _workflowService.SyncUp(),
                FeaturedSyncUps(ct),
                _favoriteService.SyncAll(),
                _smartlinkService.Sync(),
                _annotationService.SyncDown()
            );

        }

        /// <summary>
        /// Only the custom-form upload receives the cancellation token.
        /// </summary>
        private Task FeaturedSyncUps(CancellationToken ct)
        {
            return Task.WhenAll(
                _smartPathService.SyncUp(),
                _customFormService.UploadPendingSubmissions(ct)
            );
        }

        /// <summary>
        /// After clearing, the next call for any project starts with a fresh context and is not
        /// held back by an earlier throttle.
        /// </summary>
        public async Task ResetSyncContexts()
        {
            using (await _projectLock.LockAsync())
            {
                _projectSyncContexts.Clear();
            }
        }

        /// <summary>
        /// A folder is synced with the project that holds it; an unknown folder syncs nothing.
        /// </summary>
        public async Task<bool> SyncFolder(Guid folderId, bool ignoreThrottle = false)
        {
            // The folder is looked up in the current account's user database.
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var folderRepo = await userDb.GetRepository<Folder>();
            var folder = await folderRepo.Find(folderId);

            return folder != null && await SyncProject(folder.ProjectId, ignoreThrottle);
        }

        /// <summary>
        /// A favorite created offline is pushed up first, so the project sync finds it on the server.
        /// </summary>
        public async Task<bool> SyncFavorite(Guid projectId, Guid favoriteId, bool ignoreThrottle = false, bool createdInOfflineMode = false)
        {
            if (createdInOfflineMode)
            {
                await _favoriteService.SyncUp(projectId);
            }

            return await SyncProject(projectId, ignoreThrottle);
        }

        public async Task<bool> SyncCurrentProject(bool ignoreThrottle = false)
        {
            // Returns false when no project has been requested since creation or since
            // ResetProjectSync.
            if (_lastProjectId != null)
            {
                return await SyncProject(_lastProjectId.Value, ignoreThrottle).SafeOrDefault(false, "Unable to sync current project.");
            }

            return false;
        }

        /// <summary>
        /// Adding the project blocks new runs for it. A project that is already suspended returns
        /// at once without waiting. Otherwise the method waits for whatever run is in flight, which
        /// may belong to another project, and then cancels text sync with a status reset.
        /// </summary>
        public async Task SuspendProjectSync(Guid projectId)
        {
            using (await _suspendLock.LockAsync())
            {
                if (_suspendedProjectIds.Contains(projectId))
                {
                    return;
                }

                _suspendedProjectIds.Add(projectId);
            }

            if (_currentProjectSyncTask?.IsCompleted == false)
            {
                await _currentProjectSyncTask;
            }

            _textService.CancelRunningSyncTask(true);
        }

        public async Task ResumeProjectSync(Guid projectId)
        {
            using (await _suspendLock.LockAsync())
            {
                // A project that is not suspended returns at once, with no sync.
                if (!_suspendedProjectIds.Contains(projectId))
                {
                    return;
                }

                _suspendedProjectIds.Remove(projectId);
            }

            // A sync starts only if the resumed project is the last one requested, and the normal
            // throttle applies.
            if (_lastProjectId != null && _lastProjectId == projectId)
            {
                await SyncProject(projectId, false);
            }
        }

        /// <summary>
        /// Afterwards SyncCurrentProject returns false, ResumeProjectSync triggers no sync, and the
        /// next SyncProject does not reset the text sync status.
        /// </summary>
        public void ResetProjectSync()
        {
            _lastProjectId = null;
        }

        public async Task InitStatus(Guid projectId)
        {
            // The replay subject yields its stored latest status immediately, which may still be
            // the initial null.
            var firstStatus = await _globalSyncStatusSubject.FirstAsync();

            // A fresh status is published only when none exists, when the stored one belongs to
            // another project, or when it is Offline; otherwise the last published progress is
            // kept.
            if (firstStatus == null || firstStatus.ProjectId != projectId || firstStatus.State == SyncState.Offline)
            {
                _globalSyncStatusSubject.OnNext(await InnerInitStatus(projectId, _connectivityService.IsConnected));
            }
            
            // The current state was settled by the check above; every later connectivity change
            // publishes a fresh Completed or Offline status for this project.
            _connectivityService.ObserveIsConnected()
                .SelectMany(async isConnected => await InnerInitStatus(projectId, isConnected))
                .Subscribe(status => _globalSyncStatusSubject.OnNext(status)).DisposeWith(_isConnectedSyncStatusSubscription);
        }

        /// <summary>
        /// Builds a status with zero counts: Completed when connected and Offline otherwise,
        /// whatever the state of any earlier run.
        /// </summary>
        private async Task<SyncStatus> InnerInitStatus(Guid projectId, bool isConnected)
        {
            var syncReference = await _projectSyncService.GetProjectSync(projectId, ProjectSyncType.Data);

            return new SyncStatus(projectId, 
                isConnected ? SyncState.Completed : SyncState.Offline, 
                syncReference.LastSuccessfullSync,
                SyncEntity.None, 0, 0, 0, 0
            );
        }

        /// <summary>
        /// Disposes everything registered in the constructor: the account subscription, the timer,
        /// the busy indicator and both subjects.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.Dispose();
        }
    }
}
