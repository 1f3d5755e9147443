/*
 * Drives the screen that lists one folder or favorite of a project. Prepare stores the navigation
 * parameters. Each time the view appears, the shared project browse service switches to the
 * matching files or favorites context under a fresh cancellation token. The many Observe
 * subscriptions in the constructor copy that service's state (title, items, selection, filters,
 * sync) into bindable properties. Item commands lead to an export/share-link dialog flow, direct
 * downloads, open-with, favorites edits and a CSV list export. Deep links from notifications and
 * document navigation open one folder level per view model until the target document is reached.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Models.Navigation;
using Models.Notifications.Payloads;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Models.Notifications;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.Modals;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModelsContext;
using ContextInfo = LannoDor.Core.Services.Entities.ContextInfo;
using LannoDor.Logging;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.Browse;

/// <summary>
/// Besides its own commands, it relies on the base class for offline availability, navigation
/// helpers, progress scopes and the Subscriptions container that every observer and cleanup below
/// is added to.
/// </summary>
public class FolderViewModel
    : MakeAvailableOfflineViewModel,
        IMvxViewModel<FolderNavModel>
{
    private readonly DocumentDownloadService _documentDownloadService;
    private readonly SearchService _searchService;
    private readonly IAsyncAlert _asyncAlert;
    private readonly IFavoriteService _favoriteService;
    private readonly ProjectService _projectService;
    private readonly ApplicationService _applicationService;
    private readonly DocumentService _documentService;
    private readonly Services.Modals.ModalExportDocumentConfigService _exportDocumentConfigService;
    private readonly IExportService _exportService;
    private readonly IResourceService _resourceService;
    private readonly IFolderService _folderService;
    private readonly ISheetTextService _sheetTextService;
    /// <summary>
    /// Supplies the temporary share-cache file names used both for the CSV share and for documents
    /// opened or shared as files.
    /// </summary>
    private readonly ILannoDorFileDownloadCache _downloadCache;
    private readonly IFileManager _fileManager;
    private readonly IFeatureService _featureService;
    private readonly IContextManager _contextManager;
    /// <summary>
    /// Holds the handle returned by the latest open-with call. Assigning a new handle disposes the
    /// previous one, and Initialize ties it to Subscriptions so it is released with the view model.
    /// </summary>
    private readonly SerialDisposable _openWithDisposable = new SerialDisposable();

    public FolderViewModel(
        IAsyncAlert asyncAlert,
        DocumentDownloadService documentDownloadService,
        IProjectBrowseService projectBrowseService,
        SearchService searchService,
        IFavoriteService favoriteService,
        ProjectService projectService,
        ApplicationService applicationService,
        DocumentService documentService,
        Services.Modals.ModalExportDocumentConfigService exportDocumentConfigService,
        IExportService exportService,
        IResourceService resourceService,
        IFolderService folderService,
        ISheetTextService sheetTextService,
        ILannoDorFileDownloadCache downloadCache,
        IFileManager fileManager,
        IFeatureService featureService,
        IGlobalSyncService globalSyncService,
        IContextManager contextManager
    )
        : base(asyncAlert, projectBrowseService, documentDownloadService)
    {
        _asyncAlert = asyncAlert;
        _documentDownloadService = documentDownloadService;
        _searchService = searchService;
        _favoriteService = favoriteService;
        _projectService = projectService;
        _applicationService = applicationService;
        _documentService = documentService;
        _exportDocumentConfigService = exportDocumentConfigService;
        _exportService = exportService;
        _resourceService = resourceService;
        _folderService = folderService;
        _sheetTextService = sheetTextService;
        _downloadCache = downloadCache;
        _fileManager = fileManager;
        _featureService = featureService;
        _contextManager = contextManager;

        // Each call to GetContextCancellationToken puts a new CancellationDisposable in here,
        // which disposes and cancels the previous one. Setting it to null in ViewWillDisappear
        // cancels whatever context change or search is still running.
        _contextDisposable = new SerialDisposable();
        _contextDisposable.DisposeWith(Subscriptions);

        Observe(_projectBrowseService.GetAndObserveCurrentContextInfo(), contextInfo =>
        {
            CurrentContextInfo = contextInfo;
        });

        Observe(_projectBrowseService.GetAndObserveCurrentContextName(), contextName =>
        {
            Title = contextName;
        });

        Observe(
            _projectBrowseService.GetAndObserveMultiSelectionActivated(),
            multiSelectActivated => MultiSelectionActivated = multiSelectActivated
        );

        // The toggle label tracks selection state. While any item is selected the button offers
        // "unselect all", otherwise "select all".
        Observe(
            _projectBrowseService.GetAndObserveAnyItemSelected(),
            anyItemSelected =>
            {
                LabelForSelectUnselectToggle = anyItemSelected
                    ? Localize("multiselection_unselect_all")
                    : Localize("multiselection_select_all");
            }
        );

        Observe(
            _projectBrowseService.GetAndObserveActiveFiltersCount(),
            activeFiltersCount => ActiveFiltersCount = activeFiltersCount
        );

        // The service reports counts for every project as key/value pairs, so only updates keyed
        // by this view model's ProjectId are shown.
        Observe(
            _documentDownloadService.ObserveCurrentlyDownloadingCount(),
            currentlyDownloadingCount =>
            {
                if (currentlyDownloadingCount.Key == ProjectId)
                    CurrentlyDownloadingCount = currentlyDownloadingCount.Value;
            }
        );

        // The browse service is shared by all folder screens. This observer reacts only to the
        // context this instance asked for.
        Observe(
            _projectBrowseService.GetAndObserveContextLoaded(),
            currentContext =>
            {
                // A context for another project, folder or favorite, or a None/OfflineItems
                // context, belongs to a different screen and is ignored.
                if (
                    currentContext.ProjectId != ProjectId
                    || currentContext.FolderId != FolderId
                    || currentContext.FavoriteId != FavoriteId
                    || currentContext.ContextType is ContextType.None or ContextType.OfflineItems
                )
                    return;

                // _viewIsVisible is set to true only here, so the three item notifications below
                // are raised at most once. Until then Items hands out empty collections.
                if (_viewIsVisible)
                    return;

                _viewIsVisible = true;
                RaisePropertyChanged(nameof(Items));
                RaisePropertyChanged(nameof(Folders));
                RaisePropertyChanged(nameof(Documents));
            }
        );

        // If the folder shown here is deleted elsewhere, the screen closes itself through the same
        // Close path used for back navigation.
        Observe(
            _projectBrowseService.GetAndObserveCurrentFolderRemoved(),
            removedFolderId =>
            {
                if (removedFolderId == FolderId)
                    Close(Context);
            }
        );

        Observe(AccountService.GetAndObserveDisplayDescriptionInList(), ShowHideDescriptionInList);
        // These write the backing fields directly, bypassing the ThumbnailZoomLevel and IsList
        // setters. A preference that arrives from the account service is therefore not written
        // back, and the desktop-only rule in IsList is not applied to it.
        Observe(AccountService.GetAndObservePreferredThumbnailSize(), value => SetProperty(ref _thumbnailZoomLevel, value));
        Observe(AccountService.GetAndObserveListViewPreferred(), value => SetProperty(ref _isList, value));

        // Any change to where searches look (document names, folder names, document content)
        // recounts the disabled search locations and, while a search is active, reruns it with
        // forceSearch.
        Observe(
            _searchService.GetAndObserveSearchInDocumentsName(),
            _ => UpdateSearchFilterCountAndRefreshResults().FireAndForget()
        );

        Observe(
            _searchService.GetAndObserveSearchInFoldersName(),
            _ => UpdateSearchFilterCountAndRefreshResults().FireAndForget()
        );

        Observe(
            _searchService.GetAndObserveSearchInDocumentsContent(),
            _ => UpdateSearchFilterCountAndRefreshResults().FireAndForget()
        );

        // Project settings can switch content search on or off, which changes the filter count, so
        // only settings for this project trigger a recount.
        Observe(
            _projectService.GetAndObserveProjectSettings(),
            p =>
            {
                if (p.ProjectId == ProjectId)
                    UpdateSearchFilterCountAndRefreshResults().FireAndForget();
            }
        );

        Observe(globalSyncService.GetAndObserveSyncStatus(), status => ProjectSyncState = status.State);
    }

    private NotificationData? _notificationData;
    private DocumentNavigationModel? _documentNavigationModel;
    private MvxSubscriptionToken? _loadDocumentToken;
    /// <summary>
    /// Owner of the cancellation token that is shared by context changes and search refreshes. See
    /// GetContextCancellationToken.
    /// </summary>
    private readonly SerialDisposable _contextDisposable;
    private MvxSubscriptionToken? _openMenuSubscriptionToken;
    private bool _isViewOnTop;
    private bool _showRecentlyViewed;
    private bool _isEndFolder;
    private Guid? _favoriteId;
    private Guid? _folderId;
    private bool _canEditFavorite;
    private SyncState _projectSyncState;
    private Guid? _parentFolderId;
    /// <summary>
    /// Anchor view of the last opened item menu. OpenWith and Share use it to position their
    /// popups.
    /// </summary>
    private object? _originView;
    /// <summary>
    /// Gate for Items: false until the browse service reports that this screen's context has
    /// loaded.
    /// </summary>
    private bool _viewIsVisible;

    /// <summary>
    /// Handles the item-menu message while the view is on top. It remembers the origin view and
    /// opens the folder menu with the share-with-a-link permission as its parameter.
    /// </summary>
    private void OpenMenu(OpenMenuMessage message)
    {
        _originView = message.Origin;
        ShowPopoverViewModelWithContext<FolderViewMenuViewModel>(
            message.Origin,
            new { CanShareWithALink },
            vmContext: message.ViewModel
        );
    }

    /// <summary>
    /// Set only during Prepare. A value means the screen browses inside a favorite rather than the
    /// plain folder tree, which affects context type, back text and favorite commands.
    /// </summary>
    private Guid? FavoriteId
    {
        get => _favoriteId;
        set
        {
            if (!SetProperty(ref _favoriteId, value))
                return;
            RaisePropertyChanged(nameof(CanRemoveFromFavorite));
            RaisePropertyChanged(nameof(CanAddFavorite));
        }
    }

    public Guid? FolderId
    {
        get => _folderId;
        private set
        {
            if (!SetProperty(ref _folderId, value))
                return;
            RaisePropertyChanged(nameof(CanRemoveFromFavorite));
        }
    }

    /// <summary>
    /// Stores everything ViewWillAppear and Initialize need. Call this before those methods, since
    /// they read ProjectId, FolderId and FavoriteId from here.
    /// </summary>
    public void Prepare(FolderNavModel parameter)
    {
        Prepare(parameter.ProjectId);
        FolderId = parameter.FolderId;
        _isEndFolder = parameter.IsEndFolder;
        _parentFolderId = parameter.ParentFolderId;
        NavigatedFromSearch = parameter.ComingFromSearchResults;

        // Runs without being awaited, so SearchFiltersCount may update after navigation has
        // already finished.
        UpdateSearchFilterCount().FireAndForget();

        // Outside a favorite, any search query left over in the shared browse service is cleared.
        // Inside a favorite, the query is kept.
        if (parameter.FavouriteId.HasValue)
            FavoriteId = parameter.FavouriteId;
        else
            _projectBrowseService.ResetSearchQuery();

        // Notification and DocumentNavigation arrive as JSON strings. They are deserialized now
        // and consumed once, after the context has loaded in ViewWillAppear.
        if (parameter.Notification != null)
            _notificationData = JsonConvert.DeserializeObject<NotificationData>(parameter.Notification)!;

        if (parameter.DocumentNavigation != null)
            _documentNavigationModel = JsonConvert.DeserializeObject<DocumentNavigationModel>(
                parameter.DocumentNavigation
            )!;

        _showRecentlyViewed = parameter.ShowRecentlyViewed;
    }

    /// <summary>
    /// Maps the string-keyed legacy parameters onto FolderNavModel and reuses the typed Prepare.
    /// Keys it does not read, such as parent folder or favourite, stay at their defaults.
    /// </summary>
    public override void Prepare(LegacyNavigationModel parameter)
    {
        var navModel = new FolderNavModel
        {
            ProjectId = parameter.Get<Guid>("projectId", s => s.SafeToGuid()),
            FolderId = parameter.Get<Guid?>("folderId", s => s.SafeToNullableGuid()),
            Notification = parameter.Get("notification"),
            ShowRecentlyViewed = parameter.Get("showRecentlyViewed", s => s.SafeToBool()),
            DocumentNavigation = parameter.Get("documentNavigation"),
        };
        Prepare(navModel);
    }

    /// <summary>
    /// Describes the current browse scope: Favorites when a favorite id is set, otherwise Files,
    /// with the ids that identify the location.
    /// </summary>
    public Context GetBrowsingContext()
    {
        Logger.Trace($"FolderViewModel.GetBrowsingContent() - ProjectId: {ProjectId} FolderId: {FolderId} FavoriteId {FavoriteId}.");
        return new Context
        {
            ContextType = FavoriteId.HasValue ? ContextType.Favorites : ContextType.Files,
            ProjectId = ProjectId,
            FolderId = FolderId,
            FavoriteId = FavoriteId,
        };
    }

    /// <summary>
    /// Reads the user's role in the project once. It drives link sharing and the admin flag.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();
        _openWithDisposable.DisposeWith(Subscriptions);
        var projectRole = (await _projectService.GetSimpleProject(ProjectId)).ProjectRole;
        CanShareWithALink = projectRole.CanShareWithALink();
        // This relies on the ordering of ProjectRole values: Admin and every role declared after
        // it count as admin.
        IsUserAdminOnProject = projectRole >= ProjectRole.Admin;

        // Removing items from a favorite is offered only to its owner, which is checked by
        // comparing the favorite's OwnerId with the signed-in account.
        if (FavoriteId != null)
            CanEditFavorite = (await _favoriteService.GetFavorite(FavoriteId.Value)).OwnerId == AccountService.Account.Id;
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        OpenOfflineSurveyCommand = CommandFactory.CreateCommand(OpenOfflineSurvey);
        DismissOfflineSurveyBannerCommand = CommandFactory.CreateAsyncCommand(DismissOfflineSurveyBanner);
    }

    /// <summary>
    /// Runs on every appearance, not just the first. It re-subscribes to messages, switches the
    /// shared browse service back to this screen's context and then finishes any pending deep link.
    /// </summary>
    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);

        IsViewOnTop = true;

        // Clears any earlier tokens first, so a repeated appearance never leaves two live handlers
        // for the same message.
        UnsubscribeFromMessages();
        _loadDocumentToken = _messenger.Subscribe<LoadDocumentMessage>(HandleLoadDocument);
        _openMenuSubscriptionToken = _messenger.Subscribe<OpenMenuMessage>(OpenMenu);
        RecentDocumentsViewModel.RecentlyViewedVisible = _showRecentlyViewed;
        // Taking a new token cancels whatever context change or search an earlier appearance or
        // refresh started.
        var token = GetContextCancellationToken();

        // Favorites context when a favorite id is present. Otherwise the files context, whose last
        // argument is false while a search query is active.
        var changeContextTask = FavoriteId != null
            ? _projectBrowseService.ChangeToFavoritesContext(token, ProjectId, FavoriteId, FolderId)
            : _projectBrowseService.ChangeToFilesContext(token, ProjectId, FolderId, !IsSearch);

        // The continuation runs after the context change in either outcome. It is started without
        // being awaited, so ViewWillAppear returns immediately.
        changeContextTask
            .ContinueWith(async task =>
            {
                if (task.IsCanceled)
                    return;

                // A failed context change is treated as lost access. The current context reloads
                // while the alert is shown. If that reload also fails the app returns to Home with
                // the stack cleared. In both cases this screen then closes.
                if (task.IsFaulted)
                {
                    var reloadTask = _projectBrowseService.ReloadCurrentContext();
                    await AsyncAlert.ShowSystem(
                        Localize("unauthorized_title"),
                        Localize("folder_restricted"),
                        Localize("ok")
                    );
                    await reloadTask.ContinueWith(reloadResult =>
                    {
                        if (reloadResult.IsFaulted)
                            ShowViewModelAndClearTop<HomeViewModel>();
                    });
                    Close(Context);
                    return;
                }

                // A pending document navigation takes priority: this screen opens the next folder
                // or the document, and notification and search handling are skipped.
                if (_documentNavigationModel != null)
                {
                    await InvokeOnMainThreadAsync(() => NavigateToDocument().FireAndForget(), true);
                    return;
                }

                if (_notificationData != null)
                {
                    // The notification target opens only after the search-text dialog response
                    // first turns true.
                    await _sheetTextService.GetAndObserveSearchTextDialogResponse().IsValueTrue().Take(1);
                    await NavigateToDestination(_notificationData);
                    _notificationData = null;
                }

                // After coming back to a screen with a query, the shared service gets this
                // screen's query again under the new token.
                if (IsSearch)
                    await _projectBrowseService.UpdateSearchQuery(token, SearchQuery);
            })
            .FireAndForget();

        // On later appearances the offline survey banner's visibility is re-read from the context
        // manager, since it may have been dismissed on another screen.
        if (!isFirstTime)
            RaisePropertyChanged(nameof(ShowOfflineSurveyBanner)).FireAndForget();
    }

    /// <summary>
    /// Continues a deep link one level at a time. The stored model is passed as the folder
    /// navigation and then cleared, so it runs at most once per stored model.
    /// </summary>
    private async Task NavigateToDocument()
    {
        await NavigateToFolder(_documentNavigationModel, _documentNavigationModel!.DocumentId, _documentNavigationModel.PageNumber, _documentNavigationModel.ScrollToX, _documentNavigationModel.ScrollToY);
        _documentNavigationModel = null;
    }

    /// <summary>
    /// Cancels in-flight context work, leaves multi-selection, and stops handling messages, so that
    /// a screen hidden under another one does not react to menus or load requests.
    /// </summary>
    public override void ViewWillDisappear()
    {
        _contextDisposable.Disposable = null;
        IsViewOnTop = false;
        RecentDocumentsViewModel.RecentlyViewedVisible = false;
        DisableMultiSelect.ExecuteIfPossible();
        UnsubscribeFromMessages();
        base.ViewWillDisappear();
    }

    public override void ViewClosed()
    {
        base.ViewClosed();
        UnsubscribeFromMessages();
    }

    /// <summary>
    /// Swaps in a new CancellationDisposable. Disposing the old one cancels its token, so only the
    /// most recent context change or search stays live.
    /// </summary>
    private CancellationToken GetContextCancellationToken()
    {
        var cancellationTokenSource = new CancellationDisposable();
        _contextDisposable.Disposable = cancellationTokenSource;
        return cancellationTokenSource.Token;
    }

    /// <summary>
    /// While a search is active, "close" clears the query and leaves multi-selection, and the
    /// screen stays open. Only without a query are side views closed and the view actually closed.
    /// </summary>
    public override void Close(string context)
    {
        if (IsSearch)
        {
            SearchQuery = string.Empty;
            DisableMultiSelect.ExecuteIfPossible();
        }
        else
        {
            CloseSideViews();
            base.Close(context);
        }
    }

    public bool IsSearch => !string.IsNullOrEmpty(SearchQuery);

    public bool NavigatedFromSearch { get; private set; }

    public bool IsProjectRoot => !FolderId.HasValue && !FavoriteId.HasValue;

    /// <summary>
    /// A folder with no recorded parent outside a favorite, i.e. a top-level folder of the project.
    /// </summary>
    public bool IsFolderRoot => FolderId.HasValue && !_parentFolderId.HasValue && !FavoriteId.HasValue;

    public bool IsFavoriteRoot => !FolderId.HasValue && FavoriteId.HasValue;

    /// <summary>
    /// Project and favorite roots get no title popover. TitleCommand returns null for them.
    /// </summary>
    public bool IsTitleCommandEnabled => !IsProjectRoot && !IsFavoriteRoot;

    private bool _multiSelectionActivated;
    public bool MultiSelectionActivated
    {
        get
        {
            return _multiSelectionActivated;
        }

        set
        {
            SetProperty(ref _multiSelectionActivated, value);
        }
    }

    private string? _labelForSelectUnselectToggle;
    public string? LabelForSelectUnselectToggle
    {
        get
        {
            return _labelForSelectUnselectToggle;
        }

        set
        {
            SetProperty(ref _labelForSelectUnselectToggle, value);
        }
    }

    private string? _searchQuery;
    public string? SearchQuery
    {
        get
        {
            return _searchQuery;
        }

        // IsSearch and BackText are announced only when the query crosses between empty and
        // non-empty. Any real change closes side views and refreshes results.
        set
        {
            // Holds true when the previous query was null or empty. It is compared with the same
            // test on the new value to detect that crossing.
            var wasSearch = string.IsNullOrEmpty(_searchQuery);
            if (SetProperty(ref _searchQuery, value))
            {
                CloseSideViews();

                var isSearch = string.IsNullOrEmpty(_searchQuery);
                if (wasSearch != isSearch)
                {
                    RaisePropertyChanged(nameof(IsSearch));
                    RaisePropertyChanged(nameof(BackText));
                }

                // Each refresh takes a new context token, which cancels the previous refresh. Fast
                // typing therefore leaves only the latest query running.
                RefreshSearchResults().FireAndForget();
            }
        }
    }

    /// <summary>
    /// Sends the current query and search-location settings to the browse service. forceSearch is
    /// used when settings changed but the query did not.
    /// </summary>
    private async Task RefreshSearchResults(bool forceSearch = false)
    {
        var searchSettings = _searchService.GetSearchLocationSettings();
        await _projectBrowseService.UpdateSearchQuery(
            GetContextCancellationToken(),
            SearchQuery,
            searchSettings: searchSettings,
            forceSearch: forceSearch
        );
    }

    /// <summary>
    /// Counts the search locations that are switched off, shown as a badge on the search filter
    /// button.
    /// </summary>
    private async Task UpdateSearchFilterCount()
    {
        var project = await _projectService.GetSimpleProject(ProjectId);
        var projectSettings = await _projectService.GetSettings(ProjectId);

        var settings = _searchService.GetSearchLocationSettings();
        var contentSearchActive = projectSettings.SearchSetting == ProjectSearchSetting.FilesNamesAndContent;

        // Content search counts only when the project enables searching file contents. Example:
        // document names on, folder names off, project content search on and document content off
        // gives 0 + 1 + 1 = 2.
        var filterCount = (settings.DocumentsName ? 0 : 1)
          + (settings.FoldersName ? 0 : 1)
          + (contentSearchActive && !settings.DocumentsContent ? 1 : 0);

        SearchFiltersCount = filterCount;
    }

    /// <summary>
    /// Used by the setting observers: the badge is always recounted, but results are re-queried
    /// only while a query is active.
    /// </summary>
    private async Task UpdateSearchFilterCountAndRefreshResults()
    {
        await UpdateSearchFilterCount();
        if (IsSearch)
        {
            await RefreshSearchResults(true);
        }
    }

    /// <summary>
    /// Destinations other than Folder and IssueList are ignored.
    /// </summary>
    private async Task NavigateToDestination(NotificationData notification)
    {
        switch (notification.Destination)
        {
            case NotificationDestination.Folder:
                var legacyNav = notification.GetPayload<LegacyFolderNavigationModel>();
                // The payload names one folder. The service expands it into the folder id chain
                // for the path that FolderNavigationModel expects.
                var folderIds = await _folderService.GetParentFolderStructure(legacyNav.FolderId);
                var folderNav =
                    new global::Models.Notifications.Payloads.FolderNavigationModel
                    {
                        ProjectId = legacyNav.ProjectId,
                        FolderIds = folderIds
                    };

                // With no document id, NavigateToFolder opens only the first folder of that chain.
                await this.NavigateToFolder(folderNav);
                break;
            case NotificationDestination.IssueList:
                NavigateToIssueList(notification.Payload);
                break;
        }
    }

    private void NavigateToIssueList(string? issueNavigationModel)
    {
        if (!string.IsNullOrEmpty(issueNavigationModel))
        {
            ShowModalViewModel<IssuesViewModel>(true, parameterValuesObject: new { issueNavigationModel });
        }
    }

    /// <summary>
    /// Opens one step of a path. If folders remain, it opens the first one and passes the rest,
    /// plus the document target, to that new screen as serialized DocumentNavigation. Example: ids
    /// [A, B] with document D opens A carrying {[B], D}; A opens B carrying {[], D}; B finds no
    /// folders left and opens the viewer on D at the given page and scroll position.
    /// </summary>
    private async Task NavigateToFolder(
        FolderNavigationModel? folderNav,
        Guid? documentId = null,
        int? pageNumber = null,
        int? scrollToX = null,
        int? scrollToY = null)
    {
        // Nothing to do without a model, or when the path is empty and there is no document to
        // open.
        if (folderNav == null || (folderNav.FolderIds.None() && !documentId.HasValue))
        {
            return;
        }

        if (folderNav.FolderIds?.Length > 0)
        {
            var projectId = folderNav.ProjectId;
            var folderId = folderNav.FolderIds[0];

            // A continuation is passed on only when a document is the final target. A folder-only
            // path stops at its first folder.
            var documentNavigation = documentId.HasValue
            ? new DocumentNavigationModel
            {
                ProjectId = projectId,
                FolderIds = folderNav.FolderIds.Skip(1).ToArray(),
                DocumentId = documentId.Value,
                PageNumber = pageNumber,
                ScrollToX = scrollToX,
                ScrollToY = scrollToY
            }.Serialize()
            : null;

            await ShowViewModelAsync<FolderViewModel, FolderNavModel>(new FolderNavModel
            {
                ProjectId = projectId,
                FolderId = folderId,
                DocumentNavigation = documentNavigation
            });
        }
        else if (documentId.HasValue)
        {
            // The path has been fully walked, so the document itself opens with no search context.
            await ShowViewModelAsync<Viewer.DocumentViewerViewModel, DocumentViewerNavModel>(new DocumentViewerNavModel
            {
                DocumentId = documentId.Value,
                SearchContext = string.Empty,
                PageNumber = pageNumber,
                ScrollToX = scrollToX,
                ScrollToY = scrollToY
            });
        }
    }

    private int _activeFiltersCount = 0;
    public int ActiveFiltersCount
    {
        get
        {
            return _activeFiltersCount;
        }

        set
        {
            SetProperty(ref _activeFiltersCount, value);
        }
    }

    private int _searchFiltersCount = 0;
    public int SearchFiltersCount
    {
        get
        {
            return _searchFiltersCount;
        }

        set
        {
            SetProperty(ref _searchFiltersCount, value);
        }
    }

    private int _currentlyDownloadingCount = 0;
    public int CurrentlyDownloadingCount
    {
        get
        {
            return _currentlyDownloadingCount;
        }

        set
        {
            SetProperty(ref _currentlyDownloadingCount, value);
        }
    }

    private string? _title;
    public string? Title
    {
        get
        {
            return _title;
        }

        set
        {
            SetProperty(ref _title, value);
        }
    }

    private ContextInfo? _currentContextInfo;
    public ContextInfo? CurrentContextInfo
    {
        get
        {
            return _currentContextInfo;
        }

        set
        {
            SetProperty(ref _currentContextInfo, value);
        }
    }

    /// <summary>
    /// Lazily bound to the browse service's shared item collection, cached once the view is
    /// visible.
    /// </summary>
    private ObservableCollection<SelectableDownloadableItemViewModel>? _items;
    public ObservableCollection<SelectableDownloadableItemViewModel> Items
    {
        get
        {
            // Before this screen's context has loaded, callers get a new empty collection. Items
            // that belong to another folder's context never show here.
            if (_viewIsVisible)
            {
                if (_items == null)
                {
                    _items = _projectBrowseService.GetObservableItems();

                    void NotifyCollectionChanged(
                        object? s,
                        NotifyCollectionChangedEventArgs e
                    )
                    {
                        RaisePropertyChanged(nameof(Folders));
                        RaisePropertyChanged(nameof(Documents));
                    }

                    // Folders and Documents are computed copies of Items, so every change to the
                    // collection re-announces both. The handler is detached when Subscriptions is
                    // disposed.
                    _items.CollectionChanged += NotifyCollectionChanged;
                    Subscriptions.Add(Disposable.Create(() => _items.CollectionChanged -= NotifyCollectionChanged));
                }

                return _items;
            }

            return new ObservableCollection<SelectableDownloadableItemViewModel>();
        }
    }

    /// <summary>
    /// A new filtered collection is built on each read. Item changes reach bindings only through
    /// the property notifications raised from Items.
    /// </summary>
    public ObservableCollection<SelectableDownloadableItemViewModel> Folders =>
        new ObservableCollection<SelectableDownloadableItemViewModel>(
            Items.Where(i => i.ItemType == ItemType.Folder)
        );

    public ObservableCollection<SelectableDownloadableItemViewModel> Documents =>
        new ObservableCollection<SelectableDownloadableItemViewModel>(
            Items.Where(i => i.ItemType == ItemType.Document)
        );

    public ObservableCollection<SelectableVersionItemViewModel> Versions =>
        _projectBrowseService.GetObservableVersions();

    public ObservableCollection<SelectableTagItemViewModel> Tags => _projectBrowseService.GetObservableTags();

    /// <summary>
    /// Kept within 1 to 3 by IncreaseThumbnailSize. A user change is persisted to the account
    /// without being awaited.
    /// </summary>
    private int _thumbnailZoomLevel = 1;
    public int ThumbnailZoomLevel
    {
        get
        {
            return _thumbnailZoomLevel;
        }

        set
        {
            if (SetProperty(ref _thumbnailZoomLevel, value))
                AccountService.SetPreferredThumbnailSize(value).FireAndForget();
        }
    }

    private bool? _isList;
    public bool? IsList
    {
        get
        {
            return _isList;
        }

        set
        {
            // Outside desktop, any value is coerced to false, so the thumbnail view is used.
            value = DeviceInfo.FormFactor == FormFactor.Desktop ? value : false; // webviews crash on device
            if (SetProperty(ref _isList, value))
            {
                AccountService.SetIsListViewPreferred(value.GetValueOrDefault()).FireAndForget();
                RaisePropertyChanged(nameof(ToolTipListOrThumbnails));
            }
        }
    }

    public string ToolTipListOrThumbnails
    {
        get
        {
            // The tooltip offers the other view: thumbnails while in list view, list otherwise. A
            // null IsList counts as thumbnails.
            if (IsList.GetValueOrDefault())
            {
                var tooltip = Localize("tooltip_toggle_thumbnail_view");
                return tooltip;
            }

            var tooltipList = Localize("tooltip_toggle_list_view");
            return tooltipList;
        }
    }

    private bool _displayDescriptionInList;
    public bool DisplayDescriptionInList
    {
        get
        {
            return _displayDescriptionInList;
        }

        set
        {
            SetProperty(ref _displayDescriptionInList, value);
        }
    }

    /// <summary>
    /// Applies the account's description setting to each document item currently listed, then
    /// stores it for bindings. Folder items are left unchanged.
    /// </summary>
    private void ShowHideDescriptionInList(bool displayDescriptionInList)
    {
        foreach (var item in Items)
        {
            if (item is DocumentItemViewModel documentItemViewModel)
            {
                documentItemViewModel.DisplayDescription = displayDescriptionInList;
            }
        }

        DisplayDescriptionInList = displayDescriptionInList;
    }

    public bool CanAddFavorite => FavoriteId == null;
    /// <summary>
    /// Removal is offered only at the top level of a favorite, and only when the current user owns
    /// it.
    /// </summary>
    public bool CanRemoveFromFavorite => FavoriteId != null && FolderId == null && CanEditFavorite;

    private bool CanEditFavorite
    {
        get => _canEditFavorite;
        set
        {
            if (SetProperty(ref _canEditFavorite, value))
                RaisePropertyChanged(nameof(CanRemoveFromFavorite));
        }
    }

    public SyncState ProjectSyncState
    {
        get => _projectSyncState;
        set => SetProperty(ref _projectSyncState, value);
    }

    public bool ShowOfflineSurveyBanner => _contextManager.OfflineSurveyAvailable;
    public ICommand OpenOfflineSurveyCommand { get; private set; } = null!;
    public ICommand DismissOfflineSurveyBannerCommand { get; private set; } = null!;

    private ICommand? _toggleIsList;
    /// <summary>
    /// Flips between list and thumbnails. While IsList is null it stays null, so the toggle does
    /// nothing until a preference has loaded.
    /// </summary>
    public ICommand ToggleIsList =>
        _toggleIsList ??= new MvxCommand(() => IsList = IsList is null ? null : !IsList.Value);

    private ICommand? _showSyncStatus;
    public ICommand ShowSyncStatus =>
        _showSyncStatus ??= new MvxCommand<object>(originatingView =>
            ShowPopoverViewModel<SyncStatusPopupViewModel>(originatingView)
        );

    private ICommand? _showIssuesPhotoMenu;
    public ICommand ShowIssuesPhotoMenu =>
        _showIssuesPhotoMenu ??= new MvxCommand<object>(orginatingView =>
            ShowPopoverViewModel<Viewer.Popovers.IssuesPhotoMenuViewModel>(orginatingView, new { projectId = ProjectId.ToString(), folderId = FolderId?.ToString() })
        );

    private ICommand? _showSearchFilterDropdown;
    public ICommand ShowSearchFilterDropdown =>
        _showSearchFilterDropdown ??= new MvxCommand<object>(orginatingView =>
            ShowPopoverViewModel<SearchInFilterViewModel>(orginatingView)
        );

    private ICommand? _enableMultiSelect;
    /// <summary>
    /// Side views are closed first so they do not stay open while selection mode starts.
    /// </summary>
    public ICommand EnableMultiSelect =>
        _enableMultiSelect ??= new MvxAsyncCommand(async () =>
        {
            CloseSideViews();
            await _projectBrowseService.SetMultiSelectionActivated(true);
        });

    /// <summary>
    /// Also invoked on disappear, on close during a search and after exports.
    /// </summary>
    private ICommand? _disableMultiSelect;
    public ICommand DisableMultiSelect =>
        _disableMultiSelect ??= new MvxAsyncCommand(async () =>
        {
            await _projectBrowseService.SetMultiSelectionActivated(false);
        });

    private ICommand? _openWebPortal;
    /// <summary>
    /// Opens this folder (or the project root when there is no folder) in the embedded browser. The
    /// URL carries the escaped account email and authorization server id. The command can run only
    /// while connected.
    /// </summary>
    public ICommand OpenWebPortal =>
        _openWebPortal ??= new MvxAsyncCommand(
            async () =>
            {
                var baseUrl = await _resourceService.GetWebAppBaseUrl();
                var project = await _projectService.GetProject(ProjectId, true);
                // The account email is used with the null-forgiving operator, so the account is
                // expected to have one.
                var destination =
                    $"{baseUrl}/{project.OrganizationId}/{ProjectId}/documents/{FolderId?.ToString() ?? "root"}?email={Uri.EscapeDataString(AccountService.Account.Email!)}&authserver={Uri.EscapeDataString(_authorizationServerService.CurrentAuthorizationServer.Id.ToString())}";
                var navParam = new LegacyNavigationModel();
                navParam.Data["url"] = destination;
                navParam.Data["cacheId"] = AccountService.Account.UserServerId.ToString();
                await NavigationService.Navigate<EmbeddedWebBrowserViewModel, LegacyNavigationModel>(navParam);
            },
            () => IsConnected
        );

    private bool _selectAllToggleValue;
    public bool SelectAllToggleValue
    {
        get
        {
            return _selectAllToggleValue;
        }

        // When SetProperty reports no change, a notification is still raised for the same value.
        set
        {
            if (!SetProperty(ref _selectAllToggleValue, value))
            {
                RaisePropertyChanged(nameof(SelectAllToggleValue));
            }
        }
    }

    private ICommand? _toggleSelectUnselectAll;
    public ICommand ToggleSelectUnselectAll =>
        _toggleSelectUnselectAll ??= new MvxAsyncCommand(async () =>
        {
            // The browse service performs the toggle and returns the new state, which is mirrored
            // here.
            this.SelectAllToggleValue = await _projectBrowseService.ToggleSelectUnselectAll();
        });

    private ICommand? _increaseThumbnailSize;
    public ICommand IncreaseThumbnailSize =>
        _increaseThumbnailSize ??= new MvxCommand<int>(increaseBy =>
        {
            // Clamps the result to the 1–3 range. Example: level 2 with +5 gives 3; level 2 with
            // -4 gives 1.
            ThumbnailZoomLevel = Math.Min(3, Math.Max(1, ThumbnailZoomLevel + increaseBy));
        });

    private ICommand? _itemSelectedCommand;
    public ICommand ItemSelectedCommand =>
        _itemSelectedCommand ??= new MvxCommand<object>(this.ItemSelected);

    private ICommand? _makeItemAvailableOffline;
    public ICommand MakeItemAvailableOffline =>
        _makeItemAvailableOffline ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(item =>
            MakeAvailableOffline(item)
        );

    private ICommand? _makeItemsAvailableOffline;
    /// <summary>
    /// Acts on the items currently selected in multi-selection.
    /// </summary>
    public ICommand MakeItemsAvailableOffline =>
        _makeItemsAvailableOffline ??= new MvxAsyncCommand(() =>
            MakeAvailableOffline(Items.Where(x => x.Selected).ToArray())
        );

    private ICommand? _removeItemFromOffline;
    public ICommand RemoveItemFromOffline =>
        _removeItemFromOffline ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(RemoveFromOffline);

    private ICommand? _downloadItem;
    /// <summary>
    /// Folders and viewer-supported documents go through the export flow. Other documents are
    /// downloaded directly to a location the user picks.
    /// </summary>
    public ICommand DownloadItem =>
        _downloadItem ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(
            async (vm) =>
            {
                if (vm is FolderItemViewModel folderItemViewModel)
                {
                    await Export([folderItemViewModel.Folder.Id], [], false);
                }
                else if (vm is DocumentItemViewModel documentItemViewModel)
                {
                    if (documentItemViewModel.IsViewerSupported)
                    {
                        await Export([], [documentItemViewModel.Document.Id], false);
                    }
                    else
                    {
                        await Download(documentItemViewModel);
                    }
                }
            }
        );

    private ICommand? _downloadItems;
    /// <summary>
    /// An empty selection only shows an alert. Otherwise the selected folders and documents go to
    /// one non-share export.
    /// </summary>
    public ICommand DownloadItems =>
        _downloadItems ??= new MvxAsyncCommand(async () =>
        {
            var itemsSelected = Items.Where(x => x.Selected).ToList();

            if (itemsSelected.Count == 0)
            {
                await _asyncAlert.ShowSystem(
                    Localize("download_dialog_title"),
                    Localize("multiselection_no_item_selected"),
                    Localize("ok")
                );
                return;
            }

            var documentIds = itemsSelected
                .OfType<DocumentItemViewModel>()
                .Select(x => x.Document.Id)
                .ToList();

            var folderIds = itemsSelected
                .OfType<FolderItemViewModel>()
                .Select(x => x.Folder.Id)
                .ToList();

            await Export(folderIds, documentIds, false);
        });

    private ICommand? _openWithCommand;
    /// <summary>
    /// Only documents the built-in viewer cannot show are opened with an external application.
    /// Other items are ignored.
    /// </summary>
    public ICommand OpenWithCommand =>
        _openWithCommand ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(
            async (vm) =>
            {
                if (vm is DocumentItemViewModel documentItemViewModel)
                {
                    if (!documentItemViewModel.IsViewerSupported)
                    {
                        await OpenWith(documentItemViewModel);
                    }
                }
            }
        );

    private ICommand? _viewRevisionCommand;
    /// <summary>
    /// Shows revision history only for documents without viewer support. Other items are ignored.
    /// </summary>
    public ICommand ViewRevisionsCommand =>
        _viewRevisionCommand ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(
            async (vm) =>
            {
                if (vm is DocumentItemViewModel documentItemViewModel)
                {
                    if (!documentItemViewModel.IsViewerSupported)
                    {
                        ShowModalViewModel<FileRevisionsViewModel>(
                            true,
                            parameterValuesObject: new { document = documentItemViewModel.Document.Serialize() }
                        );
                    }
                }
            }
        );

    private ICommand? _shareItemWithALink;
    public ICommand ShareItemWithALink =>
        _shareItemWithALink ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(
            async (vm) =>
            {
                var docItem = vm as DocumentItemViewModel;
                // Unsupported documents are shared as the file itself. Folders and
                // viewer-supported documents are shared through an export link.
                var shareTask = docItem is not null && !docItem.IsViewerSupported ? Share(docItem) : ShareLink(vm);

                await shareTask;
            }
        );

    private ICommand? _shareItemsWithALink;
    /// <summary>
    /// Same selection handling as DownloadItems, but the export runs in share mode and produces a
    /// link.
    /// </summary>
    public ICommand ShareItemsWithALink =>
        _shareItemsWithALink ??= new MvxAsyncCommand(async () =>
        {
            var itemsSelected = Items.Where(x => x.Selected).ToList();

            if (itemsSelected.Count == 0)
            {
                await _asyncAlert.ShowSystem(
                    Localize("sharealink_dialog_title"),
                    Localize("multiselection_no_item_selected"),
                    Localize("ok")
                );
                return;
            }

            var documentIds = itemsSelected
                .OfType<DocumentItemViewModel>()
                .Select(x => x.Document.Id)
                .ToList();

            var folderIds = itemsSelected
                .OfType<FolderItemViewModel>()
                .Select(x => x.Folder.Id)
                .ToList();

            await Export(folderIds, documentIds, true);
        });

    private bool _isUserAdminOnProject;
    public bool IsUserAdminOnProject
    {
        get => _isUserAdminOnProject;
        private set => SetProperty(ref _isUserAdminOnProject, value);
    }

    /// <summary>
    /// Shared export pipeline for download and share. It first checks connectivity, then opens the
    /// config dialog and waits for its result. It then builds the archive request and shows the
    /// outcome.
    /// </summary>
    private async Task Export(
        List<Guid> folderIds,
        List<Guid> documentIds,
        bool isShare
    )
    {
        // Offline, only an alert worded for share or download is shown. No dialog opens.
        if (!IsConnected)
        {
            var title = Localize(isShare ? "sharealink_dialog_title" : "download_dialog_title");
            var message = Localize(
                isShare ? "sharealink_dialog_error_no_connection" : "download_dialog_error_no_connection"
            );
            await _asyncAlert.ShowSystem(title, message, Localize("ok"));
            return;
        }

        // Duplicate ids are removed from the dialog parameters. The later export call receives the
        // lists as given.
        await ShowViewModelAsync<Browse.ExportDocument.ExportDocumentConfigViewModel, ExportDocumentConfigNavModel>(
            new ExportDocumentConfigNavModel
            {
                FolderIds = [.. folderIds.Safe().Distinct()],
                DocumentIds = [.. documentIds.Safe().Distinct()],
                IsShare = isShare
            }
        );

        // A false result from the dialog (for instance when cancelled) ends the flow with no
        // export and no selection reset.
        if (!await _exportDocumentConfigService.AwaitSelectionCompleted())
        {
            return;
        }

        ExportArchiveResponse? result;
        // The progress indicator covers reading the dialog choices and the server export request.
        using (Progress())
        {
            var archiveFilter = await GetExportArchiveFilter();
            var archiveType = await _exportDocumentConfigService.GetArchiveType();

            result = await _projectService.Export(
                ProjectId,
                isShare,
                folderIds,
                documentIds,
                null,
                archiveFilter,
                archiveType
            );
        }

        // The selection toggle runs and multi-selection ends before the result is checked, so this
        // happens whether or not the export succeeded.
        ToggleSelectUnselectAll.Execute(null);
        DisableMultiSelect.Execute(null);

        // A null response is reported with the share or download email error message.
        if (result == null)
        {
            var title = Localize(isShare ? "sharealink_dialog_title" : "download_dialog_title");
            var message = Localize(isShare ? "sharealink_dialog_email_error" : "download_dialog_email_error");
            await _asyncAlert.ShowSystem(title, message, Localize("ok"));
            return;
        }

        // A share opens the link popover and waits until it reports completion. A download only
        // confirms that an email was sent.
        if (isShare)
            await SendShareLinkEmail(result);
        else
            await _asyncAlert.ShowSystem(
                Localize("download_dialog_title"),
                Localize("download_dialog_email_sent"),
                Localize("ok")
            );
    }

    private IMvxCommand? _exportItemsToCSVCommand;
    public IMvxCommand ExportItemsToCSVCommand =>
        _exportItemsToCSVCommand ??= new MvxAsyncCommand(ExportItemsToCSV);

    /// <summary>
    /// Exports the selected items as a CSV list. On WPF the user chooses between saving and
    /// emailing it; on other platforms it goes through the share popover. Multi-selection ends
    /// afterwards.
    /// </summary>
    private async Task ExportItemsToCSV()
    {
        var selection = Items.Where(x => x.Selected).ToArray();

        string csvContent;
        string fileName;
        using (DelayedProgress(500))
        {
            // During a search the selection is exported as shown. Otherwise each selected folder
            // is expanded into the documents of its whole subtree.
            var exportedItems = IsSearch ? selection : await GetDetailedExportFiles(selection);
            // ConfigureAwait(false) lets the code after this run off the UI thread, which is why
            // the multi-selection reset at the end is dispatched to the main thread.
            var project = await _projectService.GetSimpleProject(ProjectId).ConfigureAwait(false);
            csvContent = await _exportService.ExportDocumentsListToCSV(
                 project,
                 exportedItems
            );
            fileName = project.Name + ".csv";
        }

        var content = _exportService.GetBytesWithPreamble(csvContent);

        if (DeviceInfo.IsWPF())
        {
            var saveAs = await _asyncAlert.ShowSystem(
                Localize("file_list_export_title"),
                Localize("share_save_or_email"),
                Localize("share_save_file"),
                Localize("share_email"));
            // The save button's choice comes back as true. Anything else sends the CSV by email.
            if (saveAs)
                await DeviceInfo.SaveFileAs(content, fileName, FileType.Csv, null);
            else
                await SendEmailCsv(selection, fileName, content);
        }
        else
        {
            ShareCsv(fileName, content);
        }

        await Dispatcher.ExecuteOnMainThreadAsync(async () =>
        {
            await _projectBrowseService.SetMultiSelectionActivated(false);
        }, true);
    }

    /// <summary>
    /// The subject is formatted with the number of selected folders followed by the number of
    /// selected documents.
    /// </summary>
    private Task SendEmailCsv(SelectableDownloadableItemViewModel[] selection, string fileName, byte[] content)
    {
        var title = string.Format(Localize("share_file_list_subject"), selection.Count(i => i is FolderItemViewModel), selection.Count(i => i is DocumentItemViewModel));
        return _applicationService.SendEmail(title, Localize("share_file_list_body"), content, fileName, "loading_please_wait", FileType.Csv);
    }

    /// <summary>
    /// Writes the CSV to a temporary share-cache file so the platform share sheet can pick it up,
    /// with no anchor view.
    /// </summary>
    private void ShareCsv(string fileName, byte[] content)
    {
        var targetFilename = _downloadCache.GetShareCacheTempFileName(fileName);
        _fileManager.SaveFile(targetFilename, content);
        ShowShareFilePopoverViewModel(null, targetFilename, fileName, FileType.Csv);
    }

    /// <summary>
    /// Fetches, per selected folder, the documents of that folder and its subfolders under the
    /// current query and the selected versions, tags and annotation filters. The results are
    /// wrapped as document items and added to the directly selected documents.
    /// </summary>
    private async Task<IEnumerable<SelectableDownloadableItemViewModel>> GetDetailedExportFiles(
        IEnumerable<SelectableDownloadableItemViewModel> selection)
    {
        var folders = selection.OfType<FolderItemViewModel>();
        var documents = selection.OfType<DocumentItemViewModel>();

        var folderContents = (await folders
            .SelectAsync(async f => await _documentService.GetFolderAndSubFolderFilteredDocuments(f.Folder.ProjectId, f.Folder.Id, SearchQuery, _projectBrowseService.GetSelectedVersions(), _projectBrowseService.GetSelectedTags(), _projectBrowseService.GetSelectedAnnotations())))
            .SelectMany(d => d);

        // The fetched documents are wrapped with empty storage info for export only. They are not
        // added to Items.
        return documents.Union(folderContents
            .Select(d => DocumentItemViewModel.Create(d, StorageInfo.Empty, null, 3))
            .ToList());
    }

    /// <summary>
    /// A tap toggles selection while multi-selection is on. Otherwise it navigates: folders open a
    /// new folder screen, and viewer-supported documents open the viewer.
    /// </summary>
    private void ItemSelected(object item)
    {
        if (_multiSelectionActivated && item is SelectableDownloadableItemViewModel selectableItem)
        {
            selectableItem.Toggle();
        }
        else
        {
            if (item is FolderItemViewModel folderItemViewModel)
            {
                // The child screen inherits the favorite id and knows whether it came from search
                // results, which affects its back text.
                ShowViewModel<FolderViewModel, FolderNavModel>(new FolderNavModel
                {
                    ProjectId = ProjectId,
                    FolderId = folderItemViewModel.Folder.Id,
                    ParentFolderId = folderItemViewModel.Folder.ParentFolderId,
                    FavouriteId = FavoriteId,
                    ComingFromSearchResults = IsSearch
                });
            }
            else if (item is DocumentItemViewModel documentItemViewModel
                     && documentItemViewModel.IsViewerSupported)
            {
                // The query is passed as search context only when searching in document content is
                // enabled, so the viewer can locate matches.
                this.ShowViewModel<Viewer.DocumentViewerViewModel, DocumentViewerNavModel>(new DocumentViewerNavModel
                {
                    DocumentId = documentItemViewModel.Document.Id,
                    SearchContext = _searchService.GetSearchInDocumentsContent() ? SearchQuery! : string.Empty,
                });
            }
        }
    }

    /// <summary>
    /// Idempotent: each token is released once and nulled. It is safe to call from appear,
    /// disappear and close in any order.
    /// </summary>
    private void UnsubscribeFromMessages()
    {
        if (_loadDocumentToken != null)
        {
            _messenger.Unsubscribe<LoadDocumentMessage>(_loadDocumentToken);
            _loadDocumentToken = null;
        }

        if (_openMenuSubscriptionToken != null)
        {
            _messenger.Unsubscribe<OpenMenuMessage>(_openMenuSubscriptionToken);
            _openMenuSubscriptionToken = null;
        }
    }

    /// <summary>
    /// Turns the export dialog choices into the archive filter. The browse screen's selected tags
    /// and versions are included, and the layer permission flags map to the annotation visibility
    /// flags.
    /// </summary>
    private async Task<ExportArchiveFilter?> GetExportArchiveFilter()
    {
        var layerPermission = await _exportDocumentConfigService.GetLayerPermission();
        var folderLayerIds = await _exportDocumentConfigService.GetSelectedFolderLayerIds();
        var includeAllRevisions = await _exportDocumentConfigService.GetIncludeAllRevisions();
        var includeOnlyPdfs = await _exportDocumentConfigService.GetIncludeOnlyPdfs();

        // No search string is sent even during a search. "Only PDFs" is expressed as the negated
        // IncludeAllFileTypes.
        var archiveFilter = new ExportArchiveFilter
        {
            SearchString = null,
            Tags = _projectBrowseService.GetSelectedTags().Select(t => t.TagName).ToList(),
            VersionIds = _projectBrowseService.GetSelectedVersions().Select(v => v.Id).ToList(),
            FolderLayerIds = [.. folderLayerIds],
            HasMyAnnotations = layerPermission.HasFlag(ExportLayerPermission.Private),
            HasPublicAnnotations = layerPermission.HasFlag(ExportLayerPermission.Public),
            HasSharedAnnotations = layerPermission.HasFlag(ExportLayerPermission.Shared),
            IncludeAllRevisions = includeAllRevisions,
            IncludeAllFileTypes = !includeOnlyPdfs
        };

        return archiveFilter;
    }

    /// <summary>
    /// Returns a task that completes only when the share popover invokes its callback. The caller's
    /// export flow therefore waits for the user to finish.
    /// </summary>
    private Task SendShareLinkEmail(ExportArchiveResponse response)
    {
        // TrySetResult tolerates the callback firing more than once.
        var source = new TaskCompletionSource<object?>();

        _ = NavigationService.ChangePresentation(new ShowShareMessagePopoverViewModelHint(
            null,
            string.Format(Localize("share_mailsubject"), response.FileName),
            string.Format(Localize("download_mailfullsheetbody"), response.Url),
            response.Url,
            response.FileName,
            () => source.TrySetResult(null)
        ));

        return source.Task;
    }

    private bool _canShareWithALink;
    public bool CanShareWithALink
    {
        get
        {
            return _canShareWithALink;
        }

        set
        {
            SetProperty(ref _canShareWithALink, value);
        }
    }

    private ICommand? _addItemToFavorite;

    /// <summary>
    /// Opens the add-to-favorite dialog for one item. Anything that is not a document is handled as
    /// a folder.
    /// </summary>
    public ICommand AddItemToFavorite =>
        _addItemToFavorite ??= new MvxCommand<SelectableDownloadableItemViewModel>(item =>
        {
            var documents = new List<Document>();
            var folders = new List<Folder>();
            // Both lists are always sent serialized. The one that does not match the item's type
            // stays empty.
            if (item.ItemType == ItemType.Document)
            {
                documents.Add(((DocumentItemViewModel)item).Document);
            }
            else
            {
                folders.Add(((FolderItemViewModel)item).Folder);
            }
            ShowModalViewModel<AddToFavoriteViewModel>(true, parameterValuesObject: new { folders = folders.Serialize(), documents = documents.Serialize() });
        })!;

    private ICommand? _addItemsToFavorite;
    /// <summary>
    /// Sends the whole selection to the add-to-favorite dialog and ends multi-selection right after
    /// opening it, without waiting for the dialog.
    /// </summary>
    public ICommand AddItemsToFavorite =>
        _addItemsToFavorite ??= new MvxAsyncCommand(async () =>
        {
            var itemsSelected = Items.Where(x => x.Selected).ToList();

            if (itemsSelected.Count == 0)
            {
                await _asyncAlert.ShowSystem(
                    Localize("favorites_dialog_title"),
                    Localize("multiselection_no_item_selected"),
                    Localize("ok")
                );
                return;
            }

            var documents = itemsSelected
                .OfType<DocumentItemViewModel>()
                .Select(x => x.Document);

            var folders = itemsSelected
                .OfType<FolderItemViewModel>()
                .Select(x => x.Folder);

            ShowModalViewModel<AddToFavoriteViewModel>(true, parameterValuesObject: new { folders = folders.Serialize(), documents = documents.Serialize() });
            await _projectBrowseService.SetMultiSelectionActivated(false);
        });

    private ICommand? _removeItemFromFavorite;

    /// <summary>
    /// Only meaningful inside a favorite, because FavoriteId is dereferenced. The item is removed
    /// locally only after the service call returns.
    /// </summary>
    public ICommand RemoveItemFromFavorite =>
        _removeItemFromFavorite ??= new MvxAsyncCommand<SelectableDownloadableItemViewModel>(async (item) =>
        {
            await _favoriteService.RemoveItemFromFavorite(FavoriteId!.Value, item.GetId(), false);
            Items.Remove(item);
        });

    private ICommand? _removeItemsFromFavorite;

    /// <summary>
    /// Removes all selected items in one service call. They are then taken out of the visible list
    /// and multi-selection ends.
    /// </summary>
    public ICommand RemoveItemsFromFavorite =>
        _removeItemsFromFavorite ??= new MvxAsyncCommand(async () =>
        {
            var itemsSelected = Items.Where(x => x.Selected).ToList();

            if (itemsSelected.Count == 0)
            {
                await _asyncAlert.ShowSystem(
                    Localize("favorites_dialog_title"),
                    Localize("multiselection_no_item_selected"),
                    Localize("ok")
                );
                return;
            }

            await _favoriteService.RemoveItemsFromFavorite(FavoriteId!.Value,
                itemsSelected.Select(x => x.GetId()).ToList(), false);
            foreach (var selectedItem in itemsSelected)
            {
                Items.Remove(selectedItem);
            }

            await _projectBrowseService.SetMultiSelectionActivated(false);
        });

    public bool IsViewOnTop
    {
        get
        {
            return _isViewOnTop;
        }

        set
        {
            SetProperty(ref _isViewOnTop, value);
        }
    }

    private ICommand? _titleCommand;
    /// <summary>
    /// The popover command is created once but exposed only when IsTitleCommandEnabled. Otherwise
    /// null is returned, so the title is not tappable.
    /// </summary>
    public override ICommand? TitleCommand
    {
        get
        {
            if (_titleCommand == null)
            {
                _titleCommand =
                    new MvxCommand<object>(originatingView => ShowPopoverViewModel<FolderSelectionViewModel>(originatingView));
            }

            return IsTitleCommandEnabled ? _titleCommand : null;
        }
    }

    private ICommand? _showPopoverFilter;
    public ICommand ShowPopoverFilter =>
        _showPopoverFilter ??= new MvxCommand<object>(originatingView =>
        {
            this.CloseSideViews();
            this.ShowPopoverViewModel<FilterViewModel>(originatingView, new { projectId = ProjectId });
        });

    /// <summary>
    /// Checked in priority order: an active search, arrival from search results, project root,
    /// top-level folder, favorite root, then a plain back label.
    /// </summary>
    public string? BackText
    {
        get
        {
            if (IsSearch) return Localize("cancel_search");

            if (NavigatedFromSearch) return Localize("search_results");

            if (IsProjectRoot) return Localize("projects");

            if (IsFolderRoot) return Localize("folderselection_project_root");

            if (IsFavoriteRoot) return Localize("favorites_title");

            return Localize("back");
        }
    }

    /// <summary>
    /// Handles load requests while this screen is subscribed (between appearing and disappearing)
    /// by opening the viewer on the requested document.
    /// </summary>
    private void HandleLoadDocument(LoadDocumentMessage message)
    {
        ShowViewModel<Viewer.DocumentViewerViewModel, DocumentViewerNavModel>(new DocumentViewerNavModel
        {
            DocumentId = message.DocumentId,
        });
    }

    /// <summary>
    /// The file manager supplies the destination stream for the document's original file name, and
    /// the content is written into it.
    /// </summary>
    private async Task Download(DocumentItemViewModel item)
    {
        await _fileManager.DownloadFileTo(item.Document.OriginalFileName, async target =>
        {
            // Downloaded documents are copied from the local file. If that file no longer exists,
            // nothing is written to the target.
            if (item.IsDownloaded)
            {
                var path = _documentDownloadService.GetFilePath(item.Document);
                if (File.Exists(path))
                {
                    await using var source = File.OpenRead(path);
                    await source.CopyToAsync(target);
                }
            }
            else
            {
                // Otherwise the document streams from the server into the target under a progress
                // indicator. A failure is handled by Safe with a message naming the document id.
                using (Progress(true, true, "progress_loading"))
                {
                    await _documentService
                        .DownloadDocument(item.Document, target)
                        .Safe($"Unable to download document {item.Document.Id}");
                }
            }
        });
    }

    /// <summary>
    /// Downloads or locates the file first. An empty path means the download failed, and nothing is
    /// opened.
    /// </summary>
    private async Task OpenWith(DocumentItemViewModel item)
    {
        var targetFilename = await DownloadDocumentToTempLocation(item);
        if (string.IsNullOrEmpty(targetFilename))
            return;
        // Replacing the handle releases the one from the previous open-with.
        _openWithDisposable.Disposable = _fileManager.OpenWith(targetFilename, _originView);
    }

    /// <summary>
    /// Shares the document's file through the share popover, anchored at the last menu origin,
    /// under its original file name.
    /// </summary>
    private async Task Share(DocumentItemViewModel item)
    {
        var targetFilename = await DownloadDocumentToTempLocation(item);
        if (string.IsNullOrEmpty(targetFilename))
            return;
        await NavigationService.ChangePresentation(
            new ShowShareFilePopoverViewModelHint(_originView, targetFilename, item.Document.OriginalFileName, FileType.Any));
    }

    /// <summary>
    /// Returns a local path for the document. The offline copy is used when available. Otherwise a
    /// per-document share-cache folder is used, and an existing file there is reused without
    /// downloading again.
    /// </summary>
    private async Task<string> DownloadDocumentToTempLocation(DocumentItemViewModel item)
    {
        var targetFilename = string.Empty;
        if (item.IsDownloaded)
        {
            targetFilename = _documentDownloadService.GetFilePath(item.Document);
        }
        else
        {
            // The cache name for the document id is used as a directory, and the original file
            // name goes inside it.
            var targetPath = _downloadCache.GetShareCacheTempFileName(item.Document.Id.ToString());
            if (!Directory.Exists(targetPath))
                Directory.CreateDirectory(targetPath);

            targetFilename = CombineWithinFolder(targetPath, item.Document.OriginalFileName);
            // An earlier download of the same document is reused as is.
            if (File.Exists(targetFilename))
                return targetFilename;

            using (Progress(true, true, "progress_loading"))
            {
                // On a failed download any partial file is removed and an empty path is returned.
                await _documentService.DownloadDocument(item.Document, targetFilename).Safe($"Unable to download document {item.Document.Id}", _ =>
                {
                    File.Delete(targetFilename);
                    targetFilename = string.Empty;
                });
            }
        }

        return targetFilename;
    }

    /// <summary>
    /// Keeps only the file-name part of fileName and checks that the combined full path stays
    /// directly under folder. Example: "sub/plan.pdf" becomes "plan.pdf". A name with no file part,
    /// such as "sub/", throws InvalidOperationException.
    /// </summary>
    private static string CombineWithinFolder(string folder, string fileName)
    {
        var name = Path.GetFileName(fileName);
        var fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var fullPath = Path.GetFullPath(Path.Combine(fullFolder, name));
        // The separator is appended before the prefix check so that a sibling folder whose name
        // starts with the same text does not match.
        if (string.IsNullOrEmpty(name)
            || !fullPath.StartsWith(fullFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException($"Invalid document file name '{fileName}'.");

        return Path.Combine(folder, name);
    }

    /// <summary>
    /// Wraps one folder or document into the share-mode export. Other item types go through with
    /// two empty lists.
    /// </summary>
    private async Task ShareLink(SelectableDownloadableItemViewModel vm)
    {
        var folderIds = new List<Guid>();
        var documentIds = new List<Guid>();

        if (vm is FolderItemViewModel folderViewModel)
        {
            folderIds.Add(folderViewModel.Folder.Id);
        }
        else if (vm is DocumentItemViewModel documentViewModel)
        {
            documentIds.Add(documentViewModel.Document.Id);
        }

        await Export(folderIds, documentIds, true);
    }

    private void OpenOfflineSurvey()
    {
        DeviceInfo.OpenUrl(Localize("offline_survey_banner_url"));
    }

    /// <summary>
    /// Hides the banner for this session's context manager and counts dismissals in the account
    /// settings.
    /// </summary>
    private async Task DismissOfflineSurveyBanner()
    {
        _contextManager.OfflineSurveyAvailable = false;
        await this.RaisePropertyChanged(nameof(ShowOfflineSurveyBanner));

        // The count is read with a default of 0 and stored back as text. Example: the first
        // dismissal stores "1".
        var count = await AccountService.GetSetting("OfflineSurveyDismissCount", 0);
        await AccountService.SetSetting("OfflineSurveyDismissCount", (++count).ToString());
    }
}
