/*
 * Holds the browsing state for one project at a time and publishes it as observables for the
 * views. The state is the current context (files, favorites or offline items), the item, filter
 * and favorite lists, and the search queries. Public ChangeTo* calls pass through ChangeContext,
 * which takes the context lock and logs any failure, and then through InnerChangeContext, which
 * skips a repeated context, stores the new one with SetContext, refreshes the context info and
 * finally loads content for that context type. ResetContext clears all of this back to an empty
 * home state. Sync, download and messenger events arriving from other services trigger reloads or
 * status updates on the same shared state.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Diacritics.Extensions;
using MvvmCross.Base;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Stats;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using Constants = LannoDor.Settings.Constants;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService : IProjectBrowseService
{
    private readonly ThumbnailSyncService _thumbnailSyncService;
    /// <summary>
    /// These are behavior subjects, so each new subscriber first receives the latest value and then
    /// every later change; the GetAndObserve methods below filter out the null start values.
    /// </summary>
    private readonly ISubject<string?> _currentContextName = new BehaviorSubject<string?>(string.Empty);
    private readonly ISubject<ContextInfo?> _currentContextInfo = new BehaviorSubject<ContextInfo?>(null);
    private readonly ISubject<bool> _multiSelectionActivated = new BehaviorSubject<bool>(false);
    private readonly ISubject<Context?> _contextLoaded = new BehaviorSubject<Context?>(null);
    private readonly ISubject<Context?> _contextLoading = new BehaviorSubject<Context?>(null);
    private readonly ISubject<bool> _anyItemSelected = new BehaviorSubject<bool>(false);
    /// <summary>
    /// A plain subject with no replay, so a subscriber only sees folder removals raised after it
    /// subscribed.
    /// </summary>
    private readonly ISubject<Guid> _currentFolderRemoved = new Subject<Guid>();
    /// <summary>
    /// Assigning a new subscription to a SerialDisposable disposes the previous one, so at most one
    /// selection-change subscription is ever live.
    /// </summary>
    private readonly SerialDisposable _itemsSelectedChangeSubcription = new();
    /// <summary>
    /// Used as a mutex with one slot; ChangeContext and ResetContext take it with a timeout so that
    /// context switches do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _contextLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Read without the lock by the getters below. SetContext replaces it synchronously, before its
    /// first await.
    /// </summary>
    private Context? _currentContext = new();

    /// <summary>
    /// These lists are the collections the browse views display; InnerResetContext empties them
    /// all.
    /// </summary>
    private readonly ObservableList<FavoriteItemViewModel> _favoriteItems = [];
    private readonly ObservableList<SelectableDownloadableItemViewModel> _items = [];
    private readonly ObservableCollection<SelectableVersionItemViewModel> _versions = [];
    private readonly ObservableCollection<SelectableTagItemViewModel> _tags = [];
    private readonly ObservableCollection<SelectableAnnotationItemViewModel> _annotations = [];
    /// <summary>
    /// Starts at zero and is set back to zero whenever the context is reset.
    /// </summary>
    private readonly ISubject<int> _activeFiltersCount = new BehaviorSubject<int>(0);
    /// <summary>
    /// As with the selection subscription, each new filter subscription assigned here disposes the
    /// one it replaces.
    /// </summary>
    private readonly SerialDisposable _filterSelectedChangeSubscription = new();

    // child-parent relationship
    // to save time (avoid calling API too much)
    // We store a map to keep track of the known parent folder id
    private readonly ConcurrentDictionary<Guid, Guid?> _knownParentFolderIds = new();
    /// <summary>
    /// Semaphores with one slot that serialize refreshes of the version and tag lists.
    /// </summary>
    private SemaphoreSlim _versionLock = new(1, 1);
    private SemaphoreSlim _tagLock = new(1, 1);
    private readonly SerialDisposable _setFilesAndFoldersDisposable = new();
    private readonly SearchService _searchService;
    private readonly ObservableList<SelectableOfflineItemViewModel> _offlineItems = [];
    /// <summary>
    /// An async lock, so loading of the offline items can await it without blocking a thread.
    /// </summary>
    private readonly Threading.AsyncLock _offlineItemsLoadingLock = new();

    private readonly GlobalSyncService _globalSyncService;
    private readonly FavoriteQueryService _favoriteQueryService;
    private readonly IProjectSyncService _projectSyncService;
    private readonly IFolderService _folderService;
    private readonly IFavoriteService _favoriteService;
    private readonly IProjectService _projectService;
    private readonly IDocumentDownloadService _documentDownloadService;
    private readonly IDocumentService _documentService;
    private readonly DocumentFilterService _filterService;
    private readonly ILogger _logger;
    private readonly IAccountService _accountService;
    private readonly IDatabaseService _db;
    private readonly IIssueTrackingService _issueTrackingService;
    private readonly IAnnotationService _annotationService;
    private readonly IConnectivityService _connectivityService;
    private readonly SessionService _sessionService;
    /// <summary>
    /// Declared as the concrete BehaviorSubject rather than ISubject so that GetSearchQuery can
    /// read Value synchronously.
    /// </summary>
    private readonly BehaviorSubject<string?> _searchQuery = new(string.Empty);
    private readonly ISubject<string?> _favoritesSearchQuery = new BehaviorSubject<string?>(string.Empty);
    private readonly ISheetTextService _sheetTextService;
    private readonly IMvxMainThreadAsyncDispatcher _dispatcher;
    private readonly IFeatureService _featureService;
    private readonly IDeviceInfo _deviceInfo;
    /// <summary>
    /// The messenger returns these tokens, and the subscriptions they stand for last only as long
    /// as the tokens are kept, so they are stored in fields.
    /// </summary>
    private MvxSubscriptionToken _annotatedDocumentInfoUpdatedMessageToken;
    private MvxSubscriptionToken _issuesUpdatedMessageToken;
    private MvxSubscriptionToken _versionsUpdatedMessageToken;
    private MvxSubscriptionToken _tagsUpdatedMessageToken;
    private MvxSubscriptionToken _takeoffsUpdatedMessageToken;
    private MvxSubscriptionToken _workflowUpdatedMessageToken;

    /// <summary>
    /// Stores the dependencies and then wires the reactive pipelines and messenger handlers, so
    /// from construction onward the service reacts to sync, download and message events.
    /// </summary>
    public ProjectBrowseService(ThumbnailSyncService thumbnailSyncService,
        IFolderService folderService,
        IProjectSyncService projectSyncService,
        IProjectService projectService,
        IDocumentDownloadService documentDownloadService,
        IFavoriteService favoriteService,
        IDocumentService documentService,
        DocumentFilterService filterService,
        SearchService searchService,
        FavoriteQueryService favoriteQueryService,
        IAccountService accountService,
        IDatabaseService db,
        IMvxMessenger messenger,
        GlobalSyncService globalSyncService,
        IMvxMainThreadAsyncDispatcher dispatcher,
        IIssueTrackingService issueTrackingService,
        IAnnotationService annotationService,
        ISheetTextService sheetTextService,
        SessionService sessionService,
        IConnectivityService connectivityService,
        IFeatureService featureService,
        IDeviceInfo deviceInfo,
        ILoggerFactory loggerFactory)
    {
        _thumbnailSyncService = thumbnailSyncService;
        _projectService = projectService;
        _folderService = folderService;
        _projectSyncService = projectSyncService;
        _documentDownloadService = documentDownloadService;
        _documentService = documentService;
        _filterService = filterService;
        _searchService = searchService;
        _favoriteQueryService = favoriteQueryService;
        _accountService = accountService;
        _db = db;
        _globalSyncService = globalSyncService;
        _issueTrackingService = issueTrackingService;
        _favoriteService = favoriteService;
        _annotationService = annotationService;
        _sessionService = sessionService;
        _connectivityService = connectivityService;
        _sheetTextService = sheetTextService;
        _dispatcher = dispatcher;
        _featureService = featureService;
        _deviceInfo = deviceInfo;
        _logger = loggerFactory.GetLogger<ProjectBrowseService>();

        // When a sync reports project structure updates, the current context is reloaded on the
        // main thread; sync results that report false are dropped by the Where.
        _globalSyncService.ObserveSyncHasProjectStructureUpdates()
            .Where(isUpdated => isUpdated)
            .SelectMany(async _ =>
            {
                await dispatcher.ExecuteOnMainThreadAsync(ReloadCurrentContext);
                return Unit.Default;
            })
            .Subscribe();

        _annotatedDocumentInfoUpdatedMessageToken =
            messenger.Subscribe<AnnotatedDocumentInfoUpdatedMessage>(OnAnnotatedDocumentInfoUpdated);
        _issuesUpdatedMessageToken =
            messenger.Subscribe<IssuesUpdatedMessage>(OnIssuesUpdated);
        _versionsUpdatedMessageToken =
            messenger.Subscribe<VersionsUpdatedMessage>(m => OnVersionsUpdated(m, dispatcher));
        _tagsUpdatedMessageToken =
            messenger.Subscribe<TagsUpdatedMessage>(m => OnTagsUpdated(m, dispatcher));
        _takeoffsUpdatedMessageToken =
            messenger.Subscribe<DocumentTakeoffSnapshotUpdatedMessage>(OnDocumentTakeoffSnapshotUpdated);
        _workflowUpdatedMessageToken =
            messenger.Subscribe<DocumentWorkflowUpdatedMessage>(OnDocumentWorkflowUpdated);

        // Every change in the number of documents still downloading is turned into offline sync
        // status strings and pushed to the shared sync status.
        _documentDownloadService.ObserveCurrentlyDownloadingCount()
            .SelectMany(async count =>
            {
                var offlineStatusInfo = GetOfflineSyncStatusStrings(count);
                await UpdateSyncStatus(offlineStatusInfo);
                return Unit.Default;
            })
            .LogException()
            .Subscribe();

        // Download progress events are applied to the items one by one as they arrive;
        // LogException keeps any failure in the log.
        _documentDownloadService.ObserveProgressChanged()
            .Do(UpdateDownloadProgress)
            .LogException()
            .Subscribe();

        // Sheet text sync status goes through the same UpdateSyncStatus path as the download count
        // above.
        _sheetTextService.SyncStatus
            .SelectMany(async s =>
            {
                await UpdateSyncStatus(s);
                return Unit.Default;
            })
            .LogException()
            .Subscribe();
    }

    /// <summary>
    /// Reruns the search for the current context with no way to cancel it.
    /// </summary>
    public Task ReloadCurrentContext() => UpdateSearch(CancellationToken.None);

    /// <summary>
    /// Blocks the calling thread for up to the timeout. If the timeout passes, the reset still
    /// runs, only without holding the lock.
    /// </summary>
    public void ResetContext()
    {
        bool waitReturn = false;
        try
        {
            waitReturn = _contextLock.Wait(Constants.ProjetBrowse.ContextLockTimeout);
            if (!waitReturn)
            {
                _logger.Debug("Timeout for context lock (ResetContext)");
            }
            InnerResetContext();
        }
        finally
        {
            // Releases only when the wait succeeded, so a timed-out caller never releases a slot
            // that another caller holds.
            if (waitReturn)
            {
                _contextLock.Release();
            }
        }
    }

    /// <summary>
    /// Closes the session of the current project (Guid.Empty if there is no context), switches to a
    /// None context and empties every list, query and selection flag. Because SetContext stores the
    /// context before its first await, _currentContext is already the empty None context by the
    /// next line even though the call is not awaited.
    /// </summary>
    private void InnerResetContext()
    {
        _sessionService.CloseSession(_currentContext?.ProjectId ?? Guid.Empty).FireAndForget();
        SetContext(ContextType.None, Guid.Empty).FireAndForget();

        _searchQuery.OnNext(string.Empty);
        _favoritesSearchQuery.OnNext(string.Empty);
        _multiSelectionActivated.OnNext(false);
        _anyItemSelected.OnNext(false);

        _items.Clear();
        _knownParentFolderIds.Clear();
        _favoriteItems.Clear();
        _offlineItems.Clear();
        _versions.Clear();
        _tags.Clear();
        _annotations.Clear();
        // The annotation filter list is rebuilt with its four fixed entries, so it is never empty
        // after a reset.
        _annotations.Add(new SelectableAnnotationItemViewModel
        {
            Name = Localize("filter_annotations_my"),
            Filter = AnnotationFilter.MyAnnotations
        });
        _annotations.Add(new SelectableAnnotationItemViewModel
        {
            Name = Localize("filter_annotations_did_not"),
            Filter = AnnotationFilter.DidNotAnnotate
        });
        _annotations.Add(new SelectableAnnotationItemViewModel
        {
            Name = Localize("filter_annotations_shared"),
            Filter = AnnotationFilter.SharedAnnotations
        });
        _annotations.Add(new SelectableAnnotationItemViewModel
        {
            Name = Localize("filter_annotations_public"),
            Filter = AnnotationFilter.PublicAnnotations
        });
        _activeFiltersCount.OnNext(0);

        _annotationService.ResetContext();
        _sheetTextService.CancelRunningSyncTask(resetSyncStatus: true);
        _globalSyncService.ResetProjectSync();

        _logger.Info($"Project Browse context is reset.");
    }

    /// <summary>
    /// With updateContent false only the context and its info change; no file or folder content is
    /// loaded.
    /// </summary>
    public Task ChangeToFilesContext(CancellationToken ct, Guid projectId, Guid? folderId, bool updateContent = true)
    {
        return ChangeContext(ct, ContextType.Files, projectId, folderId, null, updateContent);
    }

    /// <summary>
    /// Leaving both ids null opens the favorites list itself. Passing a favorite or folder id
    /// browses inside it the way files are browsed.
    /// </summary>
    public Task ChangeToFavoritesContext(CancellationToken ct, Guid projectId, Guid? favoriteId = null, Guid? folderId = null)
    {
        return ChangeContext(ct, ContextType.Favorites, projectId, folderId, favoriteId);
    }

    public Task ChangeToOfflineContext(CancellationToken ct, Guid projectId)
    {
        return ChangeContext(ct, ContextType.OfflineItems, projectId, null, null);
    }

    private Context CreateContext(ContextType contextType, Guid projectId, Guid? folderId = null, Guid? favoriteId = null)
    {
        return new Context
        {
            ContextType = contextType,
            ProjectId = projectId,
            FolderId = folderId,
            FavoriteId = favoriteId
        };
    }

    private Task SetContext(ContextType contextType, Guid projectId, Guid? folderId = null, Guid? favoriteId = null)
    {
        return SetContext(CreateContext(contextType, projectId, folderId, favoriteId));
    }

    /// <summary>
    /// Stores the context and emits it as loading, then runs the issue-tracking project switch, the
    /// context name lookup and, only for a project root, session creation all in parallel. For
    /// example, project P with no folder and no favorite creates a session for P as a Project
    /// element, while the same project with a folder set creates none. An empty project id never
    /// creates one.
    /// </summary>
    private async Task SetContext(Context context)
    {
        List<Task> tasks = new();

        _currentContext = context;
        _contextLoading.OnNext(context);
        tasks.Add(_issueTrackingService.SetLoadedProject(context.ProjectId));
        tasks.Add(SetCurrentContextName(context.ProjectId, context.FolderId, context.FavoriteId));
        if (context.ProjectId != Guid.Empty && context.FolderId == null && context.FavoriteId == null)
        {
            tasks.Add(_sessionService.CreateSession(context.ProjectId, context.ProjectId, ElementType.Project));
        }
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Guid.Empty is rejected with a warning and nothing changes. Any exception, including
    /// cancellation from ct, is logged here and not rethrown, so the returned task completes
    /// normally.
    /// </summary>
    private async Task ChangeContext(CancellationToken ct, ContextType contextType, Guid projectId, Guid? folderId,
        Guid? favoriteId, bool updateContent = true)
    {
        if (projectId == Guid.Empty)
        {
            _logger.Warn("Change context to an empty project id is invalid. Use ResetContext instead.");
            return;
        }
        bool waitReturn = false;
        try
        {
            // On timeout the change still proceeds without the lock. The finally below then skips
            // Release, because waitReturn is false.
            waitReturn = await _contextLock.WaitAsync(Constants.ProjetBrowse.ContextLockTimeout);
            if (!waitReturn)
            {
                _logger.Debug("Timeout for context lock (ChangeContext)");
            }
            await InnerChangeContext(ct, contextType, projectId, folderId, favoriteId, updateContent);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Unable to change context for {contextType} project={projectId} folder={folderId} favorite={favoriteId}");
        }
        finally
        {
            if (waitReturn)
            {
                _contextLock.Release();
            }
        }
    }

    private async Task InnerChangeContext(CancellationToken ct, ContextType contextType, Guid projectId,
        Guid? folderId,
        Guid? favoriteId, bool updateContent = true)
    {
        // A request that matches all four fields of the current context, type, project, folder and
        // favorite, returns at once, so repeated navigation to the same place reloads nothing.
        if (_currentContext.ProjectId == projectId && _currentContext.FolderId == folderId
                                                   && _currentContext.FavoriteId == favoriteId &&
                                                   _currentContext.ContextType == contextType)
        {
            _logger.Info(
                $"Already in context type {_currentContext.ContextType} project {_currentContext.ProjectId} folder {_currentContext.FolderId} favorite {_currentContext.FavoriteId}, nothing to do");
            return;
        }
        // Only a switch to another project resets the sheet text dialog response and republishes
        // the downloading count, this time for the new project.
        if (_currentContext.ProjectId != projectId)
        {
            _sheetTextService.ResetGetAndObserveSearchTextDialogResponse();
            _documentDownloadService.NotifyCurrentlyDownloadingCount(projectId).FireAndForget();
        }
        Context context = CreateContext(contextType, projectId, folderId, favoriteId);
        // Cancellation is checked before multi-selection is turned off and before the current
        // context is replaced.
        ct.ThrowIfCancellationRequested();
        await SetMultiSelectionActivated(false);
        // The new context is current from here on (SetContext stores it before its first await),
        // so loads and searches started below, or later without updateContent, use its ids.
        SetContext(context).FireAndForget();
        // The context info is updated before any content is loaded, so views can show the new name
        // and info while the items are still loading.
        await UpdateContextInfo(context);
        _logger.Info(
            $"Browsing context changed to type {context.ContextType} project {context.ProjectId} folder {context.FolderId} favorite {context.FavoriteId}");

        if (updateContent)
        {
            switch (contextType)
            {
                case ContextType.Files:
                    await HandleFilesContext(ct, context);
                    break;
                case ContextType.OfflineItems:
                    await HandleOfflineItemsContext(ct, context);
                    break;
                case ContextType.Favorites:
                    // The favorites root loads the favorite list and then clears the search query
                    // for it. A context with a favorite or folder id loads content through the
                    // files path instead.
                    if (favoriteId == null && folderId == null)
                    {
                        await HandleFavoritesContext(ct, context);
                        await UpdateSearchQuery(ct, context, string.Empty);
                    }
                    else
                    {
                        await HandleFilesContext(ct, context);
                    }

                    break;
                case ContextType.None:
                    break;
                default:
                    // An unknown type throws here; ChangeContext catches and logs it.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    public IObservable<ContextInfo> GetAndObserveCurrentContextInfo()
    {
        // The info subject starts as null, so subscribers receive nothing until the first real
        // ContextInfo is published.
        return _currentContextInfo.Where(x => x != null)!;
    }

    public IObservable<string> GetAndObserveCurrentContextName()
    {
        // The name subject starts with a non-null value, so a subscriber receives it at once.
        return _currentContextName.Where(x => x != null)!;
    }

    public IObservable<bool> GetAndObserveMultiSelectionActivated()
    {
        return _multiSelectionActivated;
    }

    public Guid? GetCurrentProjectId()
    {
        // Null only when _currentContext itself is null; an empty context still returns its
        // ProjectId.
        return _currentContext?.ProjectId;
    }

    public Context? GetCurrentContext()
    {
        return _currentContext;
    }

    public IObservable<Context?> GetAndObserveContextLoaded()
    {
        // Because this is a behavior subject, a new subscriber receives the last loaded context
        // straight away, if there is one.
        return _contextLoaded.Where(x => x != null);
    }

    public IObservable<Context?> GetAndObserveContextLoading()
    {
        // SetContext emits here on every context switch, including the None context set by a
        // reset.
        return _contextLoading.Where(x => x != null);
    }


    public IObservable<Guid> GetAndObserveCurrentFolderRemoved()
    {
        return _currentFolderRemoved;
    }

    public IObservable<string> GetAndObserveSearchQuery()
    {
        return _searchQuery.Where(x => x != null)!;
    }

    public string? GetSearchQuery()
    {
        // Reads the latest query synchronously; after a reset this is the empty string set by
        // InnerResetContext.
        return _searchQuery.Value;
    }

    public IObservable<string> GetAndObserveFavoritesSearchQuery()
    {
        return _favoritesSearchQuery.Where(x => x != null)!;
    }

    public IObservable<bool> GetAndObserveAnyItemSelected()
    {
        return _anyItemSelected;
    }

    /// <summary>
    /// Refreshes the info of whatever context is current, without taking the context lock.
    /// </summary>
    public Task UpdateContextInfo() => UpdateContextInfo(_currentContext!);

    /// <summary>
    /// Chooses how to build the context info from the context type. For Favorites only FavoriteId
    /// matters: with a favorite id the files info is built, and with no favorite id the
    /// favorites-list info is built, whether or not a folder id is set.
    /// </summary>
    private async Task UpdateContextInfo(Context context)
    {
        switch (context.ContextType)
        {
            case ContextType.Files:
                await UpdateContextInfoForFiles();
                break;
            case ContextType.OfflineItems:
                await UpdateContextInfoForOfflineItems();
                break;
            case ContextType.Favorites:
                if (context.FavoriteId != null)
                {
                    await UpdateContextInfoForFiles();
                }
                else
                {
                    await UpdateFavoritesContextInfo();
                }

                break;
            case ContextType.None:
                // The None type only logs; there is no info to build on the home view.
                _logger.Debug("No context to update, we are on the home view");
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    
    /// <summary>
    /// True when the MyAnnotations filter is among the selected annotation filters, which are the
    /// entries rebuilt in InnerResetContext.
    /// </summary>
    public bool HasMyAnnotations => GetSelectedAnnotations().Select(a => a.Filter).Contains(AnnotationFilter.MyAnnotations);
}
