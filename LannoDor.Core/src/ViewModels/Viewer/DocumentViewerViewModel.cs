/*
 * Holds the state of the document viewer screen: its injected services, the rules for comparing
 * and pasting, search query handling, and many tool, popup and toast flags. The constructor stores
 * the services, builds the annotation undo history and subscribes to account, annotation, filter,
 * feature-flag, browse-context and sync streams. Most of those callbacks copy each emitted value
 * into a viewer property so bound views refresh. A search runs from SearchQuery into
 * UpdateSearchQuery or into SearchNavigation's next-result command, and SearchResults is passed on
 * to SearchNavigation. CompareWith gives the current document and page to the comparer screen and
 * hides the viewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Models.Navigation;
using MathNet.Numerics.LinearAlgebra.Double;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Takeoffs;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.Modals;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.Services.Entities;
using LannoDor.Core;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Modals;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Core.ViewModels.Viewer.Undo;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;
using LannoDor.Database.Entities;
using Diacritics.Extensions;

namespace LannoDor.Core.ViewModels.Viewer
{
    public partial class DocumentViewerViewModel : BaseViewerViewModel, IPreventCloseAllPopups, ICurrentDocumentProvider, IMvxViewModel<DocumentViewerNavModel>, IDocumentRevisionViewModel
    {
        /// <summary>
        /// Injected services, assigned once in the constructor. They are readonly, so the viewer
        /// keeps the same instances for its whole life.
        /// </summary>
        private readonly IProjectService _projectService;
        private readonly IFolderService _folderService;
        private readonly ILannoDorFileDownloadCache _documentCacheService;
        private readonly DocumentDownloadService _documentDownloadService;
        private readonly DocumentOrientationService _documentOrientationService;
        private readonly IAsyncAlert _asyncAlert;
        private readonly IDeviceInfo _deviceInfo;

        private readonly DocumentService _documentService;
        private readonly SearchService _searchService;
        private readonly ProjectBrowseService _projectBrowseService;
        private readonly ISmartlinkService _smarlinkSyncService;
        private readonly ModalFolderNavigationService _modalFolderNavigationService;
        private readonly SessionService _sessionService;
        private readonly IAnnotationManager _annotationManager;
        private readonly ISheetTextService _sheetTextService;
        private readonly MatchCalloutsService _smartlinkService;
        private readonly IProjectSyncService _projectSyncService;
        private readonly IConnectivityService _connectivityService;
        private readonly IFeatureService _featureService;
        private readonly IWorkflowPinFilterService _workflowPinFilterService;
        private readonly IWorkflowService _workflowService;

        /// <summary>
        /// Starts true. CompareWith sets it to false after it opens the comparer, so a bound view
        /// can hide the viewer behind it.
        /// </summary>
        private bool _isViewerVisible = true;

        /// <summary>
        /// Stays null until GetAndObserveContextLoaded emits. While it is null, IsBrowsingFiles is
        /// false, and so is CanPasteOnFolderDocuments.
        /// </summary>
        private Context? _context;

        private bool _isCompareSelectionVisible;
        public bool IsViewerVisible { get => _isViewerVisible; set => SetProperty(ref _isViewerVisible, value); }

        public bool IsCompareSelectionVisible { get => _isCompareSelectionVisible; set => SetProperty(ref _isCompareSelectionVisible, value); }

        private IMvxCommand? _toggleCompareSelection;
        /// <summary>
        /// Built on first access and cached. It can run only while IsAnnotationToolsEnabled is
        /// true, and the final true argument allows a second CompareFiles run to start before an
        /// earlier one finishes.
        /// </summary>
        public IMvxCommand ToggleCompareSelection => _toggleCompareSelection ??= new MvxAsyncCommand(async () =>
        {
            await CompareFiles();
        }, () => IsAnnotationToolsEnabled, true);

        /// <summary>
        /// The left side is always the document and page on screen now, and the right side is the
        /// document and page passed in. Both visibility flags are cleared after the navigation
        /// call, so the compare picker closes along with the viewer.
        /// </summary>
        public void CompareWith(Document document, int page)
        {
            ShowViewModel<ComparerViewViewModel, ComparerViewNavModel>(new ComparerViewNavModel()
            {
                LeftDocument = DocumentItemViewModel.Document,
                LeftPage = CurrentPage,
                RightDocument = document,
                RightPage = page
            });
            IsViewerVisible = false;
            IsCompareSelectionVisible = false;
        }

        /// <summary>
        /// Folder-wide paste needs a files context with at least two documents and layers ready.
        /// Each copied annotation must also be neither an issue nor a measure and must come from
        /// the open document. With no copied annotations the All check is true, so the other
        /// conditions decide.
        /// </summary>
        public bool CanPasteOnFolderDocuments => IsBrowsingFiles && _contextDocumentIds.Safe().Count() > 1 && DocumentItemViewModel != null && LayersReady &&
                                                 _annotationService.CopiedAnnotations.Safe()
                                                     .All(a => !a.IsIssue && !a.IsMeasure && a.DocumentId == DocumentItemViewModel.Document.Id);

        /// <summary>
        /// Paste to other pages needs a multipage document with layers ready, and none of the
        /// copied annotations may be an issue or a measure. Copied annotations from another
        /// document are allowed here, unlike the folder-wide check.
        /// </summary>
        public bool CanPasteOnOtherPages => DocumentItemViewModel != null && LayersReady && DocumentItemViewModel.Document.IsMultipage &&
                                            _annotationService.CopiedAnnotations.Safe().None(a => a.IsIssue || a.IsMeasure);

        public bool IsBrowsingFiles => _context?.ContextType == ContextType.Files;
        public RecentlyViewedViewModel RecentDocumentsViewModel { get; }

        public SearchNavigationViewModel SearchNavigation { get; } = new SearchNavigationViewModel();

        /// <summary>
        /// Each assignment to a SerialDisposable disposes the previous inner disposable. This keeps
        /// at most one document load and one search subscription alive.
        /// </summary>
        private readonly SerialDisposable _loadDocumentDisposable = new SerialDisposable();
        private readonly SerialDisposable _searchDisposable = new SerialDisposable();
        /// <summary>
        /// Subscriptions and messenger tokens held for later cleanup. A messenger subscription
        /// lasts only as long as its token is kept.
        /// </summary>
        private IDisposable? _searchNavigationSubscription;
        private MvxSubscriptionToken? _smartLinkUpdatedToken;
        private MvxSubscriptionToken? _smartLinkDeletedToken;
        private MvxSubscriptionToken? _hyperlinkDeletedToken;
        private MvxSubscriptionToken? _loadDocumentToken;
        /// <summary>
        /// Starts true, so document search is active before anything changes it.
        /// </summary>
        private bool _documentSearchActive = true;
        /// <summary>
        /// IsInLayerSelectionMode depends only on whether this subscription is non-null, so setting
        /// or clearing it is what enters or leaves layer selection mode.
        /// </summary>
        private MvxNamedNotifyPropertyChangedEventSubscription<Guid>? _selectedLayerChangedSubscription;
        /// <summary>
        /// Records the last non-null SearchQuery. Setting the query to null leaves this value
        /// unchanged.
        /// </summary>
        private string? _lastSearchContext;
        private AnnotationViewModel? _smartlinkCreatorAnnotation = null;

        /// <summary>
        /// The document, page and optional scroll position the viewer was asked to open at. The
        /// nullable scroll values allow opening with no scroll target.
        /// </summary>
        private Guid _initialDocumentId;
        private int _initialPageNumber;
        private int? _initialScrollToX;
        private int? _initialScrollToY;

        /// <summary>
        /// One list holds the hyperlinks on the page, the other holds candidate hyperlinks. Both
        /// are created empty, so neither is null before a document loads.
        /// </summary>
        private ObservableList<HyperlinkViewModel> _hyperlinkViewModels = new ObservableList<HyperlinkViewModel>();
        private ObservableList<HyperlinkViewModel> _potentialHyperlinkViewModels = new ObservableList<HyperlinkViewModel>();

        private SyncState _projectSyncState;

        public SyncState ProjectSyncState { get => _projectSyncState; set => SetProperty(ref _projectSyncState, value); }

        private int _nbAnnotationFilters;
        private int _nbIssuesFilters;
        /// <summary>
        /// NbFilters has no backing field of its own, so the setters of its two parts do not
        /// announce it. The constructor callbacks raise NbFilters by hand after each update.
        /// </summary>
        public int NbFilters => NbAnnotationFilters + NbIssuesFilters;

        public int NbAnnotationFilters { get => _nbAnnotationFilters; set => SetProperty(ref _nbAnnotationFilters, value); }
        public int NbIssuesFilters { get => _nbIssuesFilters; set => SetProperty(ref _nbIssuesFilters, value); }

        private bool _isManipulationLocked;
        public bool CanSelectAllAnnotations { get; set; }
        public bool PreventCloseAllPopups { get; set; }
        public bool IsInLayerSelectionMode => _selectedLayerChangedSubscription != null;

        public bool IsManipulationLocked { get => _isManipulationLocked; set => SetProperty(ref _isManipulationLocked, value); }

        private string? _searchQuery;
        public string? SearchQuery
        {
            get => _searchQuery;
            set
            {
                // Storing the context before SetProperty means it is kept even when the query did
                // not change.
                if (value != null)
                    _lastSearchContext = value;

                // A new value starts a search in the background. Setting the same non-empty value
                // again, for example "wall" twice, moves to the next result. Repeating null or an
                // empty string does nothing.
                if (SetProperty(ref _searchQuery, value))
                {
                    UpdateSearchQuery().FireAndForget();
                }
                else if (!string.IsNullOrEmpty(_searchQuery))
                {
                    SearchNavigation.GoToNextResultCommand.ExecuteIfPossible();
                }
            }
        }

        private bool _searchRunning;
        public bool IsSearchRunning { get => _searchRunning; set => SetProperty(ref _searchRunning, value); }

        private string? _backText;
        public string? BackText { get => _backText; private set => SetProperty(ref _backText, value); }

        private IEnumerable<SheetText>? _searchResults;
        public IEnumerable<SheetText>? SearchResults
        {
            get => _searchResults;
            set
            {
                // Results reach SearchNavigation only when the reference changes. Reassigning the
                // same sequence does not reset navigation.
                if (SetProperty(ref _searchResults, value))
                {
                    SearchNavigation.SearchResults = SearchResults;
                }
            }
        }

        public Rectangle? ScrollToRect { get => _scrollToRect; set => SetProperty(ref _scrollToRect, value); }
        private Rectangle? _scrollToRect;

        public bool DocumentSearchActive { get => _documentSearchActive; set => SetProperty(ref _documentSearchActive, value); }

        public string? SearchBoxPlaceholderText { get => _searchBoxPlaceholderText; set => SetProperty(ref _searchBoxPlaceholderText, value); }
        private string? _searchBoxPlaceholderText;

        private DisplayUnitType _displayMeasureMode;

        private bool _isCustomMarkupColorsEnabled;

        private Project? _project;

        /// <summary>
        /// A public field, not a property, so assigning a new list raises no PropertyChanged.
        /// </summary>
        public List<User> UsersInProject = new List<User>();

        /// <summary>
        /// Stores every injected service, creates the undo history and wires the streams that keep
        /// the viewer properties current. Only annotationService and analyticsService go to the
        /// base class.
        /// </summary>
        public DocumentViewerViewModel(IProjectService projectService, IFolderService folderService, ILannoDorFileDownloadCache documentCacheService,
            DocumentDownloadService documentDownloadService, DocumentOrientationService documentOrientationService, IAsyncAlert asyncAlert,
            IDeviceInfo deviceInfo, DocumentService documentService, SearchService searchService, ProjectBrowseService projectBrowseService,
            ISmartlinkService smartlinkSyncService, IAnnotationService annotationService, IAnnotationManager annotationManager,
            IAccountService accountService, ModalFolderNavigationService modalFolderNavigationService, ISheetTextService sheetTextService,
            SessionService sessionService, MatchCalloutsService smartlinkService, IAnalyticsService analyticsService,
            IIssuesFilterService issuesFilterService, ITakeoffFilterService takeoffFilterService, IWorkflowPinFilterService workflowPinFilterService,
            IProjectSyncService projectSyncService, IGlobalSyncService globalSyncService, IConnectivityService connectivityService,
            IFeatureService featureService, IWorkflowService workflowService) : base(annotationService, analyticsService)
        {
            // The page is passed as a lambda, so the history reads CurrentPage when it needs it,
            // not the value at construction.
            _annotationHistory = new AnnotationHistory(annotationService.WaitForLocalWrites, () => CurrentPage);
            _projectService = projectService;
            _folderService = folderService;
            _documentCacheService = documentCacheService;
            _documentDownloadService = documentDownloadService;
            _documentOrientationService = documentOrientationService;
            _asyncAlert = asyncAlert;
            _deviceInfo = deviceInfo;
            _documentService = documentService;
            _searchService = searchService;
            _projectBrowseService = projectBrowseService;
            _smarlinkSyncService = smartlinkSyncService;
            _modalFolderNavigationService = modalFolderNavigationService;
            _sessionService = sessionService;
            _annotationManager = annotationManager;
            _sheetTextService = sheetTextService;
            _smartlinkService = smartlinkService;
            _projectSyncService = projectSyncService;
            _connectivityService = connectivityService;
            _featureService = featureService;
            _workflowPinFilterService = workflowPinFilterService;
            _workflowService = workflowService;

            // The recent-documents list is built through the IoC container. Its open command loads
            // the chosen document at page 1 and does not await the load.
            RecentDocumentsViewModel = Mvx.IoCProvider.IoCConstruct<RecentlyViewedViewModel>();
            RecentDocumentsViewModel.OpenDocumentCommand = new MvxCommand<DocumentItemViewModel>(document =>
                LoadDocument(document.Document.Id, 1, true, true, false, false).FireAndForget());

            this.Observe(accountService.GetAndObserveAccountUpdated(), async account =>
            {
                // A null account leaves document navigation visible. Only a non-null account
                // switches the default layer for new annotations.
                DocumentNavigationVisible = account?.IsDocumentNavigationEnabled() ?? true;
                if (account != null)
                {
                    await annotationService.SwitchNewAnnotationDefaultLayer();
                }
            });
            this.Observe(annotationService.GetAndObserveSelectedColor(), color => SelectedColor = color);
            this.Observe(annotationService.GetAndObserveNbAnnotationFilters(), nbAnnotationFilters =>
            {
                NbAnnotationFilters = nbAnnotationFilters;
                RaisePropertyChanged(nameof(NbFilters));
            });
            // CombineLatest emits nothing until all three filter counts have emitted once, then
            // sums the latest values. For example, 1 issue, 0 takeoff and 3 workflow filters give
            // 4. With 2 annotation filters, NbFilters is 6.
            this.Observe(Observable.CombineLatest(
                    issuesFilterService.GetAndObserveNbIssuesFiltersForDocument(),
                    takeoffFilterService.GetAndObserveNbTakeoffFilters(),
                    workflowPinFilterService.GetAndObserveNbWorkflowPinFilters(),
                    (issueFilterCount, takeoffFilterCount, workflowFilterCount) => issueFilterCount + takeoffFilterCount + workflowFilterCount),
                nbIssuesFilters =>
                {
                    NbIssuesFilters = nbIssuesFilters;
                    RaisePropertyChanged(nameof(NbFilters));
                });
            this.Observe(annotationService.GetAndObserveMultiSelectModeEnabled(), SetMultiSelectLayoutMode);
            this.Observe(annotationService.GetAndObserveSelectedAnnotationsCount(), UpdateSelectedAnnotationsCount);
            this.Observe(accountService.GetAndObserveShowSidebar(), showSidebar => IsSidebarVisible = showSidebar);
            // Select-all starts out allowed.
            CanSelectAllAnnotations = true;

            // Every measure annotation in each emitted list contributes its IsSelectedChanged
            // stream, and Merge flattens them, so toggling selection on any single measure reaches
            // OnMeasureAnnotationSelected. A new list from GetAndObserveAnnotations replaces the
            // streams of the earlier list.
            var measureSelectionChanged = annotationService.GetAndObserveAnnotations().Trim()
                .Select(annotations => annotations.Where(a => a.IsMeasure).Select(a => a.IsSelectedChanged()).Merge())
                .Switch();
            this.Observe(measureSelectionChanged, _ => OnMeasureAnnotationSelected());

            // The same flag stream drives the line-style button and, through Switch, the selected
            // line style. When the flag is off, Switch moves to an empty stream, so
            // CurrentLineStyle keeps its last value and stops updating.
            var lineStyleEnabled = ObserveFlag(featureService, FeatureFlags.MarkupLineStyles);
            this.Observe(lineStyleEnabled, enabled => IsLineStyleButtonVisible = enabled);
            this.Observe(lineStyleEnabled
                    .Select(enabled => enabled ? annotationService.GetAndObserveSelectedLineStyle() : Observable.Empty<LineStyle>())
                    .Switch(),
                lineStyle => CurrentLineStyle = lineStyle);
            // Only cached here. The flag value is read wherever custom colors are decided.
            this.Observe(ObserveFlag(featureService, FeatureFlags.CustomMarkupColors), enabled => _isCustomMarkupColorsEnabled = enabled);

            this.Observe(annotationService.GetAndObserveSelectedAnnotations().Trim(), OnAnnotationSelectionChanged);
            this.Observe(_projectBrowseService.GetAndObserveContextLoaded(), context => _context = context);
            // Any change of measure group clears the annotation selection and refreshes whether
            // the color commands can run.
            this.Observe(annotationService.GetAndObserveSelectedMeasureGroup(), measureGroupId =>
            {
                annotationService.UnselectAllAnnotations();
                RaiseColorSelectionCanExecuteChanged();
            });
            // Only deletion batches with at least one measure annotation refresh the color
            // commands. Batches with no measures are filtered out.
            this.Observe(annotationService.GetAndObserveDeletedAnnotations().Where(it => it.Any(a => a.IsMeasure)), annotations =>
            {
                RaiseColorSelectionCanExecuteChanged();
            });
            this.Observe(annotationService.GetAndObserveNbHiddenLayers(), nb =>
            {
                NbHiddenLayers = nb;
            });
            // Only the sync state is kept from each global sync status.
            this.Observe(globalSyncService.GetAndObserveSyncStatus(true), status => ProjectSyncState = status.State);
        }

        /// <summary>
        /// Viewer state below is grouped by feature: stack agent, offline message, image and tiles,
        /// paging, layers and popups.
        /// </summary>
        private bool _hasStackAgent;

        private ICommand? _openStackAgentCommand;

        private string? _fallbackImageUrl;

        private ICommand? _hideOfflineMessage;

        private bool _shouldDisplayOfflineMessage;
        private ICommand? _showSyncStatus;

        private ICommand? _showIssuesPhotoMenu;

        private bool _isDownloaded;
        private string? _imageUrl;

        private TileCollection? _tiles;

        private bool _documentNavigationVisible;
        private int _currentPage;
        private int _contextDocumentIndex;

        /// <summary>
        /// Ids of the documents in the current browse context. The folder paste check needs more
        /// than one of them.
        /// </summary>
        private IList<Guid>? _contextDocumentIds;

        private Document? _document;

        private int _rotation;

        private bool _showHyperlinksLayer;

        private bool _showAnnotationsLayer;

        /// <summary>
        /// The revisions command field, together with the flag for whether revisions can be shown.
        /// </summary>
        private IMvxCommand? _showRevisions;
        private bool _canShowRevisions;

        private ICommand? _showPagePrompt;

        private ICommand? _cutCommand;

        private ICommand? _copyCommand;

        private ICommand? _pasteCommand;

        private ICommand? _deleteCommand;

        private ICommand? _selectAllCommand;

        private ICommand? _discardMultiSelectCommand;

        private ICommand? _nextDocumentCommand;

        private ICommand? _previousDocumentCommand;

        private ICommand? _nextPageCommand;

        private ICommand? _previousPageCommand;

        private IMvxAsyncCommand<int>? _moveToPage;

        private ICommand? _moveToDocument;

        private IMvxCommand? _showPopoverFilter;

        private ICommand? _showSmartLinkPopup;

        private ICommand? _createHyperlink;

        private ICommand? _createSmartLink;

        private ICommand? _copySmartLink;

        private ICommand? _closeSmartLink;

        /// <summary>
        /// Id of the smart link being edited. It is nullable, so null means no edit is in progress.
        /// </summary>
        private Guid? _editedSmartLinkId;
        private ICommand? _editSmartLink;

        private ICommand? _deleteSmartLink;

        /// <summary>
        /// Temporary state while a hyperlink or smart link is created: the link to zoom on, a
        /// temporary annotation id, whether annotations were hidden for the creation, and whether
        /// the layers panel should close.
        /// </summary>
        private HyperlinkViewModel? _hyperlinkToZoomOn;
        private Guid? _tempHyperlinkAnnotationId;
        private bool _createSmartlinkHidAnnotations;
        private bool _shouldCloseManageLayers;

        private bool _isFilterPopupVisible;

        private bool _isSharePopupVisible;

        private ICommand? _showShare;

        //MEASUREMENTS
        private bool _calibrationMeasureState;
        private bool _lineMeasureState;
        private bool _areaMeasureState;
        protected RatioModel? _selectedRatio;
        private bool _measureGroupsState;
        private IMvxCommand? _toggleDisplayMeasure;

        private IMvxCommand? _toggleMeasureGroupsCommand;

        private IMvxCommand? _toggleCalibration;

        private IMvxCommand? _toggleLineMeasure;

        private IMvxCommand? _toggleAreaMeasure;

        /// <summary>
        /// Whether the measure-group panel should close, and which measure mode to return to.
        /// </summary>
        private bool _shouldCloseMeasureGroupState;
        private MeasureGroupMode _shouldReturnMeasureMode;

        //PINS AND ISSUES
        private bool _photoState;
        private bool _issueState;

        private ICommand? _showHyperlinkPopup;

        private ICommand? _showEstimateLegendPopup;

        private ICommand? _showEstimateStickyNotePopup;

        private ICommand? _showEstimateCommentPopup;

        private IMvxCommand? _showSelectPhoto;

        private IMvxCommand? _showIssue;

        private IMvxCommand? _showWorkflow;

        private IMvxCommand? _toggleMultiSelectCommand;

        private IMvxCommand? _toggleCloud;

        private IMvxCommand? _toggleArrowWithText;

        private IMvxCommand? _toggleMarker;

        private IMvxCommand? _toggleHighlighter;

        private IMvxCommand? _togglePhoto;

        private IMvxCommand? _toggleIssue;

        /// <summary>
        /// Open state of the pin menu. Its toggle command takes an object parameter.
        /// </summary>
        private bool _pinMenuViewOpened;
        private IMvxCommand<object>? _togglePinMenuCommand;

        private ICommand? _showWorkflowPinLink;

        /// <summary>
        /// Workflow pin state: whether the feature is enabled, the tool state, and the id, name and
        /// icon name of the chosen workflow type.
        /// </summary>
        private bool _isWorkflowPinsEnabled;
        private AnnotationToolState _workflowPinState;

        private Guid _selectedWorkflowTypeId;

        private string? _selectedWorkflowTypeName;

        private string? _selectedWorkflowTypeIconName;

        //MARKUP TOOL
        private bool _hyperlinkState;
        private bool _multiSelectState;
        private bool _measureState;

        private IMvxCommand? _text;

        private IMvxCommand? _toggleMeasure;

        private IMvxCommand? _exitMeasure;

        private IMvxCommand? _hyperlink;

        //SMARTLINK
        private bool _selectSmartLinkOptionOpened;

        private IMvxCommand? _toggleSelectSmartLinkOption;

        private IMvxCommand? _togglePotentialSmartLinks;

        private IMvxCommand? _toggleAddSmartLink;

        private IMvxCommand? _toggleManageLayers;

        /// <summary>
        /// Updated from GetAndObserveNbHiddenLayers in the constructor through NbHiddenLayers.
        /// </summary>
        private int _nbHiddenLayers;

        //COUNT MODE
        private bool _isCountMode;

        private IMvxCommand? _togglePauseCountmode;
        private bool _countViewOpened;

        private IMvxCommand? _toggleCountView;

        private IMvxCommand? _closeCountMode;

        /// <summary>
        /// Open or active state of the smart link, layer and stamp panels.
        /// </summary>
        private bool _potentialSmartLinksViewOpened;
        private bool _inCreateSmartLinkMode;
        private bool _smartlinkState;
        private bool _manageLayersViewOpened;
        private bool _selectStampViewOpened;

        //TOAST
        private string? _toastText;
        private string? _toastPositiveText;
        private string? _toastNegativeText;
        private string? _toastImage;
        private bool _showToast;
        private bool _isInformativeMode;

        /// <summary>
        /// Toast button commands paired with the actions they run and their can-execute flags. The
        /// previous toast state is kept alongside.
        /// </summary>
        private MvxCommand? _positiveCommand;
        private MvxCommand? _negativeCommand;
        private Action? _positiveAction;
        private Action? _negativeAction;
        private bool _canExecutePositive;
        private bool _canExecuteNegative;
        private ToastState _previousState;
        /// <summary>
        /// Starts at 0. Its name suggests it counts toast steps.
        /// </summary>
        private int _stepToasts = 0;

        /// <summary>
        /// Readonly and assigned only in the constructor. It waits on annotationService's local
        /// writes and reads the current page through a lambda.
        /// </summary>
        private readonly AnnotationHistory _annotationHistory;
        /// <summary>
        /// Whether undo and redo are enabled, and the async command fields for undo and redo.
        /// </summary>
        private bool _isUndoRedoEnabled;
        private IMvxAsyncCommand? _undoCommand;
        private IMvxAsyncCommand? _redoCommand;
    }
}
