/*
 * The view model behind a single workflow's detail screen, with a Details tab and a History tab.
 * Prepare copies the navigation parameters into fields. Initialize then either loads the workflow
 * from the context manager or creates and saves a new one. After that it builds the section
 * groups, loads the linked photos, documents and files, loads the workflow pins and sets up the
 * history filters. Messenger subscriptions carry actions from popovers and menus back into the
 * handlers here, and edits to tracked workflow fields are saved automatically. History filtering
 * has two stages: RefreshItems applies the filter values selected in the history filter service,
 * and ApplyFilters then narrows that result by the search text.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using global::Models.Notifications.Payloads;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities.Workflow.Filter;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Enums;
using LannoDor.Core.Enums.Documents;
using LannoDor.Core.Enums.Workflow;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.Messages;
using LannoDor.Core.Messages.Documents;
using LannoDor.Core.Messages.Files;
using LannoDor.Core.Messages.Photos;
using LannoDor.Core.Messages.Workflow;
using LannoDor.Core.Models.Calendar;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.Navigation;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.DailyReports.Modals;
using LannoDor.Core.ViewModels.Documents.Modals;
using LannoDor.Core.ViewModels.PhotosExplorer.Modals;
using LannoDor.Core.ViewModels.PhotosExplorer.Popovers;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Core.ViewModels.Workflows.Groups;
using LannoDor.Core.ViewModels.Workflows.Modals;
using LannoDor.Core.ViewModels.Workflows.Popovers;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.Workflows;

/// <summary>
/// Its WorkflowNavModel parameter is unpacked by Prepare into the id and pin fields below, and
/// those fields must be set before Initialize runs.
/// </summary>
public class WorkflowDetailViewModel : BaseViewModel<WorkflowNavModel>, IAddPhotoMenuCallerViewModel
{
    /// <summary>
    /// Set only by InitSections and holds one group for each available section family, in display
    /// order.
    /// </summary>
    private GroupViewModel[] _groups;
    private WorkflowViewModel _workflow;
    private Project _project;
    /// <summary>
    /// Holds the filter pills shown above the history list. It stays null until InitFilters or
    /// ClearSelectedFilter creates it, and RefreshItems clears and rebuilds it from the selected
    /// values in the history filter service.
    /// </summary>
    private ObservableList<WorkflowFilterPillViewModel> _workflowFilters;
    /// <summary>
    /// The number of filter values currently selected in the history filter service; RefreshItems
    /// sets it.
    /// </summary>
    private int _activeFiltersCount;
    private string _filterText;
    /// <summary>
    /// The full history of the workflow. It is replaced on initialization and on every
    /// RefreshHistory.
    /// </summary>
    private HistoryItemViewModel[] _historyItems;
    /// <summary>
    /// The list the History tab shows: the filter result after the search text has been applied,
    /// possibly re-sorted by date.
    /// </summary>
    private HistoryItemViewModel[] _filteredHistoryItems;
    private bool _isOffline;
    private WorkflowTabs _selectedTab;
    /// <summary>
    /// Created on first access of ShowStatuses.
    /// </summary>
    private IMvxCommand _showStatuses;
    private bool _canShowStatuses;
    private bool _isFilteredByCurrentUser;
    private Guid _projectId;
    /// <summary>
    /// Null when the screen opens to create a workflow, until CreateNewWorkflow assigns the new id.
    /// While it is null, RefreshHistory and LoadWorkflowPins return at once.
    /// </summary>
    private Guid? _workflowId;
    private Guid _workflowTypeId;
    /// <summary>
    /// Loaded by InitializeRelatedItems, or by LoadWorkflowPins if still null. It is passed along
    /// whenever photo, document, file or pin thumbnail view models are built.
    /// </summary>
    private StorageInfo _storageInfo;
    private User[] _projectUsers;
    /// <summary>
    /// The four pin fields come from navigation and are read only by CreateWorkflowPinIfNeeded,
    /// which nulls them after a pin is created.
    /// </summary>
    private Guid? _pinAnnotationId;
    private Guid? _pinDocumentId;
    private int? _pinPageNumber;
    private LannoDor.Client.Entities.Annotations.Point _pinLocation;
    private readonly IProjectService _projectService;
    private readonly IResourceService _resourceService;
    private readonly ViewModelsContext.IContextManager _contextManager;
    private readonly IWorkflowService _workflowService;
    private readonly IPhotoService _photoService;
    private readonly IPhotoManager _photoManager;
    private readonly IDocumentService _documentService;
    private readonly IAnnotationService _annotationService;
    private readonly IAsyncAlert _asyncAlert;
    private readonly IFolderService _folderService;
    private readonly IExportService _exportService;
    private readonly IFeatureService _featureService;
    private readonly ILannoDorFileDownloadCache _downloadCache;
    private readonly IFileManager _fileManager;
    private readonly IWorkflowHistoryFilterService _workflowHistoryFilterService;
    private readonly IDocumentDownloadService _documentDownloadService;
    private readonly IAnnotationManager _annotationManager;
    private readonly IDeviceInfo _deviceInfo;
    /// <summary>
    /// A one-shot token: OnDateSelected sets it and OnDateUpdated disposes it on the first reply.
    /// </summary>
    private MvxSubscriptionToken _requiredDateUpdatedMessageToken;
    /// <summary>
    /// The sort and tab tokens are kept outside Subscriptions so ViewWillDisappear can drop them
    /// and ViewWillAppear can subscribe them again.
    /// </summary>
    private MvxSubscriptionToken _historyOrderMessageToken;
    private MvxSubscriptionToken _tabChangeMessageToken;

    public GroupViewModel[] Groups
    {
        get => _groups;
        set => SetProperty(ref _groups, value);
    }

    public WorkflowViewModel Workflow
    {
        get => _workflow;
        set => SetProperty(ref _workflow, value);
    }

    public Project Project
    {
        get => _project;
        set => SetProperty(ref _project, value);
    }

    public ObservableList<WorkflowFilterPillViewModel> WorkflowFilters
    {
        get => _workflowFilters;
        set => SetProperty(ref _workflowFilters, value);
    }

    private bool _shouldExpandAll = true;
    /// <summary>
    /// The setter raises the change on every assignment, even with an unchanged value, so the
    /// expand or collapse command always reaches the view.
    /// </summary>
    public bool ShouldExpandAll
    {
        get => _shouldExpandAll;
        set
        {
            _shouldExpandAll = value;
            RaisePropertyChanged(nameof(ShouldExpandAll)).FireAndForget();
        }
    }

    /// <summary>
    /// FiltersCount is derived from this count, so a change here also notifies FiltersCount.
    /// </summary>
    public int ActiveFiltersCount
    {
        get => _activeFiltersCount;
        set
        {
            if (SetProperty(ref _activeFiltersCount, value))
            {
                RaisePropertyChanged(nameof(FiltersCount));
            }
        }
    }

    /// <summary>
    /// Each new value re-runs the search over the list that RefreshItems produced.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            if (SetProperty(ref _filterText, value))
            {
                ApplyFilters();
                RaiseFilterPropertyChanged();
            }
        }
    }

    /// <summary>
    /// HasWorkflowsHistory reads the filtered list, but it is raised here too so the binding
    /// re-reads it whenever the source changes.
    /// </summary>
    public HistoryItemViewModel[] HistoryItems
    {
        get => _historyItems;
        set
        {
            if (SetProperty(ref _historyItems, value))
            {
                RaisePropertyChanged(nameof(HasWorkflowsHistory));
            }
        }
    }

    public HistoryItemViewModel[] FilteredHistoryItems
    {
        get => _filteredHistoryItems;
        set
        {
            if (SetProperty(ref _filteredHistoryItems, value))
            {
                RaisePropertyChanged(nameof(HasWorkflowsHistory));
            }
        }
    }

    /// <summary>
    /// The intermediate result: history after the service's filter values but before the search
    /// text. It starts empty, so ApplyFilters gives an empty list until InitFilters fills it.
    /// </summary>
    public HistoryItemViewModel[] FilteredWorkflowsHistoryUsingFilter { get; set; } = Array.Empty<HistoryItemViewModel>();

    public bool IsOffline
    {
        get => _isOffline;
        set => SetProperty(ref _isOffline, value);
    }

    public bool HasWorkflowsHistory => !FilteredHistoryItems.None();

    /// <summary>
    /// For example, on the History tab with two selected filter values and a search text of "door",
    /// this gives 2 + 1 = 3. On the Details tab it is 0 whatever is selected.
    /// </summary>
    public int FiltersCount => SelectedTab == WorkflowTabs.History ? ActiveFiltersCount + (string.IsNullOrEmpty(FilterText) ? 0 : 1) : 0;

    /// <summary>
    /// Moving to the History tab syncs and reloads the history each time; moving away only updates
    /// the filter count.
    /// </summary>
    public WorkflowTabs SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (SetProperty(ref _selectedTab, value))
            {
                RaisePropertyChanged(nameof(FiltersCount)).FireAndForget();

                if (_selectedTab == WorkflowTabs.History)
                {
                    RefreshHistory().FireAndForget();
                }
            }
        }
    }

    private void ApplyFilters()
    {
        // FilterText narrows the list that RefreshItems precomputed, as the workflows list's search
        // narrows the workflows.
        FilteredHistoryItems = FilteredWorkflowsHistoryUsingFilter.FilterBySearchPatterns(FilterText);
        RaiseFilterPropertyChanged();
    }

    /// <summary>
    /// Tab changes arrive through the messenger. Assigning through the property setter is what
    /// starts the History refresh.
    /// </summary>
    private void OnTabIndexChanged(TabIndexChangedMessage message)
    {
        SelectedTab = message.SelectedTab;
    }

    /// <summary>
    /// Any matched pill turns the current-user toggle off and deselects the current user's assignee
    /// value. SetAssigneeSelectedInFilters can end in RefreshItems, which clears and rebuilds
    /// WorkflowFilters, so the Remove below acts on the rebuilt list.
    /// </summary>
    private void ClearSelectedFilter(ClearFilterMessage message)
    {
        if (WorkflowFilters == null)
        {
            WorkflowFilters = new ObservableList<WorkflowFilterPillViewModel>();
        }

        var filterToRemove = WorkflowFilters.FirstOrDefault(wf => wf.SelectedFilterId == message.SelectedFilterId);

        if (filterToRemove != null)
        {
            IsFilteredByCurrentUser = false;
            SetAssigneeSelectedInFilters(false);
        }

        WorkflowFilters.Remove(filterToRemove);
        ApplyFilters();
    }

    /// <summary>
    /// Pills built by RefreshItems are marked IsGrouping, while the pill that FilterByCurrentUser
    /// adds is not. The first non-grouping pill is therefore the current user's assignee pill.
    /// </summary>
    public void ClearAssigneeFilter()
    {
        if (WorkflowFilters != null)
        {
            SetAssigneeSelectedInFilters(false);
            var assigneeFilter = WorkflowFilters.FirstOrDefault(w => !w.IsGrouping)?.SelectedFilterId;

            if (assigneeFilter.HasValue)
            {
                ClearSelectedFilter(new ClearFilterMessage(this, assigneeFilter.Value));
            }
        }
    }

    /// <summary>
    /// The three titles count the items in each collection. SetupSubscriptions re-raises each title
    /// when its collection changes.
    /// </summary>
    public string PhotosTitle => string.Format(Localize("photos_section_title"), Workflow.Photos.Safe().Count());
    public string DocumentsTitle => string.Format(Localize("documents_section_title"), Workflow.Documents.Safe().Count());
    public string FilesTitle => string.Format(Localize("files_section_title"), Workflow.Files.Safe().Count());

    public ICommand ShowMenuCommand { get; private set; }
    public ICommand ShowStatusInfoCommand { get; private set; }
    public ICommand ScrollToCommentsCommand { get; private set; }
    public ICommand ShareLinkCommand { get; private set; }
    public ICommand ShareHistoryLinkCommand { get; private set; }
    public ICommand ExpandCollapseAllCommand { get; private set; }
    public ICommand ShowJumpToMenuCommand { get; private set; }
    public ICommand OpenHistoryLimitCommand { get; private set; }
    public ICommand JumpToCommand { get; private set; }
    public ICommand SelectDateCommand { get; private set; }
    public ICommand ExportPdfCommand { get; private set; }
    public ICommand AddPhotoCommand { get; private set; }
    public ICommand AddPhotoFromCameraCommand { get; private set; }
    public ICommand AddPhotoFromGalleryCommand { get; private set; }
    public ICommand AddPhotoFromFilesCommand { get; private set; }
    public ICommand NavigateToPhotoViewCommand { get; private set; }
    private ICommand DisplayFullScreenAndAnnotate { get; set; }
    public ICommand LinkDocumentsCommand { get; private set; }
    public ICommand NavigateToDocumentViewCommand { get; private set; }
    public ICommand ShowWorkflowItemsFiltersCommand { get; private set; }
    public ICommand ToggleFilterByCurrentUserCommand { get; private set; }
    public ICommand ClearAllCommand { get; private set; }
    public ICommand HistorySortCommand { get; private set; }
    public ICommand AttachFilesCommand { get; private set; }

    /// <summary>
    /// Its can-execute check reads CanShowStatuses, so the command is enabled only while that flag
    /// is true.
    /// </summary>
    public IMvxCommand ShowStatuses => _showStatuses ??= new MvxCommand<object>((originatingView) =>
        {
            ShowPopoverViewModel<WorkflowStatuesViewModel>(originatingView, new { });
        },
        (originatingView) => CanShowStatuses);

    /// <summary>
    /// RaiseCanExecuteChanged makes bound controls query the ShowStatuses command again after the
    /// flag changes.
    /// </summary>
    public bool CanShowStatuses
    {
        get => _canShowStatuses;
        set
        {
            SetProperty(ref _canShowStatuses, value);
            ShowStatuses.RaiseCanExecuteChanged();
        }
    }

    public bool IsFilteredByCurrentUser
    {
        get => _isFilteredByCurrentUser;
        set
        {
            if (SetProperty(ref _isFilteredByCurrentUser, value))
            {
                RaiseFilterPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A flags value set by InitSections. It has no notifying setter, so InitSections raises the
    /// three Has properties itself.
    /// </summary>
    public WorkflowSection AvailableSections { get; private set; }

    public bool HasPhotosSection => AvailableSections.HasFlag(WorkflowSection.Photos);

    public bool HasDocumentsSection => AvailableSections.HasFlag(WorkflowSection.Documents);

    public bool HasFilesSection => AvailableSections.HasFlag(WorkflowSection.Files);

    /// <summary>
    /// Holds the view that last opened the workflow menu, captured by ShowWorkflowReportMenu.
    /// </summary>
    public object WorkflowMenuButton { get; private set; }

    /// <summary>
    /// Records the order the last sort produced. OnHistorySortChanged reads it to pick the next
    /// order and then flips it.
    /// </summary>
    public bool IsHistorySortedByDateAscending { get; set; }

    /// <summary>
    /// Pins of this workflow in load order. The selected position lives in
    /// Workflow.CurrentPinIndex, so every pin handler checks that index against this list's count.
    /// </summary>
    private IList<WorkflowPin> _workflowPins = Array.Empty<WorkflowPin>();
    /// <summary>
    /// Assigning a new disposable to a SerialDisposable disposes the previous one, so only the
    /// latest open-with handle stays alive.
    /// </summary>
    private readonly SerialDisposable _openWithDisposable = new();

    /// <summary>
    /// Only stores the services. All loading waits for Prepare and Initialize.
    /// </summary>
    public WorkflowDetailViewModel(IProjectService projectService, IResourceService resourceService, ViewModelsContext.IContextManager contextManager, IWorkflowService workflowService, IPhotoService photoService, IPhotoManager photoManager, IDocumentService documentService, IAnnotationService annotationService, IAsyncAlert asyncAlert, IFolderService folderService, IExportService exportService, ILannoDorFileDownloadCache downloadCache, IFileManager fileManager, IFeatureService featureService, IWorkflowHistoryFilterService workflowHistoryFilterService, IDocumentDownloadService documentDownloadService, IAnnotationManager annotationManager, IDeviceInfo deviceInfo)
    {
        _projectService = projectService;
        _resourceService = resourceService;
        _contextManager = contextManager;
        _workflowService = workflowService;
        _photoService = photoService;
        _photoManager = photoManager;
        _documentService = documentService;
        _annotationService = annotationService;
        _asyncAlert = asyncAlert;
        _folderService = folderService;
        _exportService = exportService;
        _downloadCache = downloadCache;
        _fileManager = fileManager;
        _featureService = featureService;
        _workflowHistoryFilterService = workflowHistoryFilterService;
        _documentDownloadService = documentDownloadService;
        _annotationManager = annotationManager;
        _deviceInfo = deviceInfo;
    }

    /// <summary>
    /// Runs before Initialize. A null WorkflowId in the parameters is what sends Initialize down
    /// the create path.
    /// </summary>
    public override void Prepare(WorkflowNavModel param)
    {
        base.Prepare(param);
        _projectId = param.ProjectId;
        _workflowId = param.WorkflowId;
        _workflowTypeId = param.WorkflowTypeId;
        _pinAnnotationId = param.PinAnnotationId;
        _pinDocumentId = param.PinDocumentId;
        _pinPageNumber = param.PinPageNumber;
        _pinLocation = param.PinLocation;
    }

    /// <summary>
    /// The order matters. Workflow must exist before InitWorkflowCommands and SetupSubscriptions,
    /// which attach to its collections and property changes. Sections come before related items,
    /// and history must be loaded before InitFilters and ApplyFilters fill FilteredHistoryItems. A
    /// newly created workflow gets no HistoryItems here.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();

        if (_workflowId.HasValue)
        {
            Workflow = _contextManager.Workflows.Get(_workflowId.Value);
            HistoryItems = Workflow.History.ToArray();
        }
        else
        {
            await CreateNewWorkflow();
        }

        Project = await _projectService.GetSimpleProject(_projectId);

        InitWorkflowCommands();

        SetupSubscriptions();
        await InitSections();

        await InitializeRelatedItems().Safe();
        await LoadWorkflowPins().Safe();

        await InitFilters();
        ApplyFilters();
    }


    /// <summary>
    /// Syncs workflows from the server, reloads the context for the project and reads this workflow
    /// again by id. It then rebuilds the filter state so the History tab shows fresh data, with a
    /// loading indicator held until the using block ends.
    /// </summary>
    private async Task RefreshHistory()
    {
        if (_workflowId == null)
        {
            return;
        }

        using (Progress(true, true, "progress_loading"))
        {
            await _workflowService.SyncDown(_projectId).Safe();
            await _contextManager.Workflows.Load(_projectId);

            var workflow = _contextManager.Workflows.Get(_workflowId.GetValueOrDefault());
            HistoryItems = workflow.History.ToArray();

            await InitFilters();
            ApplyFilters();
        }
    }

    /// <summary>
    /// Resets the intermediate list to the full history, so that with no selected values the search
    /// runs over everything. With selected values, RefreshItems replaces that list and rebuilds the
    /// pills. If the current user's assignee value is selected while the toggle is off, the toggle
    /// is switched on to match.
    /// </summary>
    private async Task InitFilters()
    {
        await _workflowHistoryFilterService.SetupFilters(_projectId, _workflowTypeId);
        WorkflowFilters ??= new ObservableList<WorkflowFilterPillViewModel>();

        FilteredWorkflowsHistoryUsingFilter = HistoryItems;

        var selectedFilterValuesList = _workflowHistoryFilterService.WorkflowFilterValues?.Where(wf => wf.Selected).ToList();
        var selectedIds = selectedFilterValuesList?.Select(f => f.Id).ToList();

        if (selectedIds != null && selectedIds.Any())
        {
            RefreshItems(new ObservableList<Guid>(selectedIds));
            if (!IsFilteredByCurrentUser && selectedFilterValuesList.FirstOrDefault(v => v.FilterType == WorkflowFilterType.Assignee && v.IsCurrentUser) != null)
            {
                ToggleFilterByCurrentUser();
            }
        }
        else
        {
            HistoryItems = _historyItems;
        }
    }

    /// <summary>
    /// Public and idempotent. It only gives the workflow view model a date command, and does
    /// nothing when no workflow is loaded.
    /// </summary>
    public void InitWorkflowCommands()
    {
        if (Workflow == null)
            return;

        Workflow.SelectDateCommand = CommandFactory.CreateCommand(OnDateSelected);
    }

    /// <summary>
    /// Storage info and project users are fetched once and shared by the photo, document and file
    /// initializers. They also stay in fields for later inserts.
    /// </summary>
    private async Task InitializeRelatedItems()
    {
        var projectId = Workflow.ProjectId;
        _storageInfo = await _projectService.GetStorageInfo(projectId);
        _projectUsers = (await _projectService.GetUsers(projectId, false, true, false)).ToArray();

        Workflow.InitializePhotos(_storageInfo, _projectUsers);
        await InitializeDocuments(_storageInfo, _projectUsers);
        Workflow.InitializeFiles(_storageInfo, _projectUsers);
    }

    /// <summary>
    /// Resolves the workflow's linked document ids to their current revisions, and passes the pins
    /// feature flag so the documents know whether pins apply.
    /// </summary>
    private async Task InitializeDocuments(StorageInfo storageInfo, User[] usersInProject)
    {
        var linkedDocuments = await _documentService.GetCurrentRevisionForDocuments(Workflow.DocumentIds, null, true);
        var isWorkflowPinsEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.WorkflowPins).SafeOrDefault();
        Workflow.InitializeDocuments(storageInfo, usersInProject, linkedDocuments, isWorkflowPinsEnabled);
    }

    /// <summary>
    /// Returns early when there is no workflow id, the pins feature is off or the service returns
    /// no pins, and then the pin fields on Workflow stay untouched. Otherwise, for example with 3
    /// pins, TotalPinCount becomes 3, the index starts at 0, the four pin commands are set up and
    /// the first pin is shown.
    /// </summary>
    private async Task LoadWorkflowPins()
    {
        if (!_workflowId.HasValue || !await _featureService.IsFeatureEnabled(FeatureFlags.WorkflowPins))
        {
            return;
        }

        var pins = await _workflowService.GetWorkflowPins(_workflowId.Value);

        if (pins.Count == 0)
        {
            return;
        }

        _workflowPins = pins;
        Workflow.HasWorkflowPins = true;
        Workflow.TotalPinCount = pins.Count;
        Workflow.CurrentPinIndex = 0;

        Workflow.NextPinCommand = CommandFactory.CreateAsyncCommand(NavigateToNextPin);
        Workflow.PreviousPinCommand = CommandFactory.CreateAsyncCommand(NavigateToPreviousPin);
        Workflow.NavigateToDocumentAtPinCommand = CommandFactory.CreateAsyncCommand(NavigateToDocumentAtPin);
        Workflow.DeletePinCommand = CommandFactory.CreateAsyncCommand(DeleteCurrentPin);

        // ShowPinAtIndex needs storage info to build the snapshot URL. This load only happens if
        // InitializeRelatedItems did not set it.
        if (_storageInfo == null)
        {
            _storageInfo = await _projectService.GetStorageInfo(_projectId);
        }

        await ShowPinAtIndex(0);
    }

    /// <summary>
    /// The index is moved before the pin is shown, so Workflow.CurrentPinIndex moves even if
    /// ShowPinAtIndex returns early for that pin.
    /// </summary>
    private async Task NavigateToNextPin()
    {
        if (!Workflow.CanGoNext)
        {
            return;
        }

        var newIndex = Workflow.CurrentPinIndex + 1;
        Workflow.CurrentPinIndex = newIndex;
        await ShowPinAtIndex(newIndex);
    }

    private async Task NavigateToPreviousPin()
    {
        if (!Workflow.CanGoPrevious)
        {
            return;
        }

        var newIndex = Workflow.CurrentPinIndex - 1;
        Workflow.CurrentPinIndex = newIndex;
        await ShowPinAtIndex(newIndex);
    }

    /// <summary>
    /// Shows one pin: it looks up the current revision of the pin's initial document and parses the
    /// pin position as a JSON array of strokes. The anchor is the first point of the first stroke.
    /// If the document or anchor is missing it returns, leaving the earlier pin values, though the
    /// document name is already updated once the document is found.
    /// </summary>
    private async Task ShowPinAtIndex(int index)
    {
        if (index < 0 || index >= _workflowPins.Count)
        {
            return;
        }

        var pin = _workflowPins[index];
        var document = await _documentService.FindCurrentRevision(pin.InitialDocumentId);

        if (document == null)
        {
            return;
        }

        Workflow.PinDocumentName = document.Name;

        var anchorStrokes = JsonConvert.DeserializeObject<Stroke[]>(pin.Position);
        var anchorPoint = anchorStrokes?.FirstOrDefault()?.Points?.FirstOrDefault();

        if (anchorPoint == null)
        {
            return;
        }

        var documentSize = document.GetDocumentSizeForPage(pin.PageNumber);

        Workflow.PinX = anchorPoint.X;
        Workflow.PinY = anchorPoint.Y;
        // The page size is truncated to whole units, so a width of 841.9 becomes 841.
        Workflow.PinDocumentWidth = (int)documentSize.Width;
        Workflow.PinDocumentHeight = (int)documentSize.Height;
        Workflow.PinSnapshotUrl = document.GetDocumentThumbnailUrl(pin.PageNumber, 0, _storageInfo);
        Workflow.PinMarkerStatusColor = Workflow.SelectedStatus?.Color;
        Workflow.PinMarkerStatusBorderColor = Workflow.SelectedStatus?.BorderColor;
        Workflow.PinMarkerWorkflowNumber = Workflow.WorkflowNumber;
        // The icon name is built from the type's singular name, so "Site Issue" gives
        // "icon_workflow_site_issue". With no workflow type there is no icon name.
        Workflow.PinMarkerIconName = Workflow.WorkflowType != null ? $"icon_workflow_{Workflow.WorkflowType.NameSingular.Replace(" ", "_").ToLower()}" : null;
    }

    /// <summary>
    /// Opens the document of the current pin in the folder browser, at the pin's page. When no
    /// anchor point parses, the scroll coordinates are passed as null.
    /// </summary>
    private async Task NavigateToDocumentAtPin()
    {
        if (Workflow.CurrentPinIndex < 0 || Workflow.CurrentPinIndex >= _workflowPins.Count)
        {
            return;
        }

        var pin = _workflowPins[Workflow.CurrentPinIndex];
        var document = await _documentService.FindCurrentRevision(pin.InitialDocumentId);

        if (document == null)
        {
            return;
        }

        var anchorStrokes = JsonConvert.DeserializeObject<Stroke[]>(pin.Position);
        var anchorPoint = anchorStrokes?.FirstOrDefault()?.Points?.FirstOrDefault();

        var folderIds = await _folderService.GetParentFolderStructure(document);
        var docNavModel = new DocumentNavigationModel
        {
            ProjectId = document.ProjectId,
            FolderIds = folderIds,
            DocumentId = document.Id,
            PageNumber = pin.PageNumber,
            ScrollToX = anchorPoint?.X,
            ScrollToY = anchorPoint?.Y,
        };

        // Open modals are closed first. The folder view then receives the serialized navigation
        // model, with HomeViewModel passed as the type to clear down to.
        await CloseAllModal();
        ShowViewModelAndClearTop<FolderViewModel>(typeof(HomeViewModel), new
        {
            projectId = document.ProjectId,
            docNavModel = docNavModel.Serialize()
        });
    }

    /// <summary>
    /// Deletes on the server first, then drops the pin from the local list by id. The index is then
    /// clamped: deleting index 2 of 3 pins leaves 2 pins and moves the index to 1, while deleting
    /// index 0 keeps index 0, which now shows what was the second pin. With no pins left, the pin
    /// display is switched off.
    /// </summary>
    private async Task DeleteCurrentPin()
    {
        if (Workflow.CurrentPinIndex < 0 || Workflow.CurrentPinIndex >= _workflowPins.Count)
        {
            return;
        }

        var pin = _workflowPins[Workflow.CurrentPinIndex];
        await _workflowService.DeleteWorkflowPin(pin.Id);

        _workflowPins = _workflowPins.Where(p => p.Id != pin.Id).ToList();

        if (_workflowPins.Count == 0)
        {
            Workflow.HasWorkflowPins = false;
            Workflow.TotalPinCount = 0;
            return;
        }

        Workflow.TotalPinCount = _workflowPins.Count;

        var newIndex = Workflow.CurrentPinIndex >= _workflowPins.Count ? _workflowPins.Count - 1 : Workflow.CurrentPinIndex;
        Workflow.CurrentPinIndex = newIndex;
        await ShowPinAtIndex(newIndex);
    }

    /// <summary>
    /// Requires Workflow and its Photos, Documents and Files collections to be set, because the
    /// observers below attach to them directly. Everything except the tab and sort tokens goes into
    /// Subscriptions.
    /// </summary>
    private void SetupSubscriptions()
    {
        Subscriptions.Add(_messenger.Subscribe<LongPressMessage>(msg => ShowReferenceNumber(msg.OriginatingView)));
        Subscriptions.Add(_messenger.Subscribe<InsertPhotoMessage>(msg => InsertPhoto(msg.Photo)));
        // The view model of an updated photo is saved through the workflow service. Messages about
        // other photo types are ignored in UpdatePhoto.
        Subscriptions.Add(_messenger.Subscribe<UpdatePhotoMessage>(msg => UpdatePhoto(msg.Photo).FireAndForget()));
        Subscriptions.Add(_messenger.Subscribe<RefreshPhotoMessage>(msg => Workflow.RefreshPhoto(msg.PhotoId, msg.ImageCachePath)));
        Subscriptions.Add(_messenger.Subscribe<PhotoMenuActionMessage>(HandlePhotoMenuAction));
        Subscriptions.Add(_messenger.Subscribe<LinkedDocumentActionMessage>(msg => HandleDocumentAction(msg).FireAndForget()));
        Subscriptions.Add(_messenger.Subscribe<DeleteFileMessage>(msg => DeleteFile(msg.File as WorkflowFileViewModel).FireAndForget()));
        _tabChangeMessageToken = _messenger.Subscribe<TabIndexChangedMessage>(OnTabIndexChanged);
        _historyOrderMessageToken = _messenger.Subscribe<HistoryOrderByDateMessage>(p =>
        {
            OnHistorySortChanged();
        });

        // Each collection's CollectionChanged event is wrapped in an observable, so its handler is
        // removed when the subscription is disposed.
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => Workflow.Photos.CollectionChanged += h,
                h => Workflow.Photos.CollectionChanged -= h)
            .Subscribe(_ => RaisePropertyChanged(nameof(PhotosTitle)).FireAndForget())
            .DisposeWith(Subscriptions);
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => Workflow.Documents.CollectionChanged += h,
                h => Workflow.Documents.CollectionChanged -= h)
            .Subscribe(_ => RaisePropertyChanged(nameof(DocumentsTitle)).FireAndForget())
            .DisposeWith(Subscriptions);
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => Workflow.Files.CollectionChanged += h,
                h => Workflow.Files.CollectionChanged -= h)
            .Subscribe(_ => RaisePropertyChanged(nameof(FilesTitle)).FireAndForget())
            .DisposeWith(Subscriptions);

        // Autosave. The filter keeps only tracked property names, and the throttle then waits
        // until 250 ms pass with no tracked change.
        Workflow
            .ObservePropertyChanged()
            .Where(name => name is nameof(WorkflowViewModel.Name)
                or nameof(WorkflowViewModel.Title)
                or nameof(WorkflowViewModel.Reference)
                or nameof(WorkflowViewModel.SelectedRaisedBy)
                or nameof(WorkflowViewModel.ProjectUserAssigneeIds)
                or nameof(WorkflowViewModel.DisciplineIds)
                or nameof(WorkflowViewModel.DateRequired)
                or nameof(WorkflowViewModel.DateOpened)
                or nameof(WorkflowViewModel.DateClosed)
                or nameof(WorkflowViewModel.Description)
                or nameof(WorkflowViewModel.MoreInformation)
                or nameof(WorkflowViewModel.SelectedPriority)
                or nameof(WorkflowViewModel.Resolution)
                or nameof(WorkflowViewModel.CostImpact)
                or nameof(WorkflowViewModel.ScheduleImpact))
            .Throttle(TimeSpan.FromMilliseconds(250))
            .Subscribe(_ => Save().FireAndForget())
            .DisposeWith(Subscriptions);

        // The initial state is read at once, because the observable below may give no value until
        // connectivity changes, and its ?. allows for a null observable.
        IsOffline = !ConnectivityService.IsConnected;

        // This subscription is added to Subscriptions and disposed with them.
        ConnectivityService.ObserveIsConnected()?.Do(isConnected =>
        {
            IsOffline = !isConnected;
        }).Subscribe().DisposeWith(Subscriptions);

        // Any file handle still held for open-with is released when Subscriptions is disposed.
        _openWithDisposable.DisposeWith(Subscriptions);
    }

    /// <summary>
    /// Connects each command to its handler. DisplayFullScreenAndAnnotate is private and used only
    /// by TakeNewPhoto for photos the user chose to edit.
    /// </summary>
    protected override void InitCommands()
    {
        base.InitCommands();

        ShowMenuCommand = CommandFactory.CreateCommand<object>(ShowWorkflowReportMenu);
        ShowStatusInfoCommand = CommandFactory.CreateCommand<object>(ShowStatusInfo);
        ScrollToCommentsCommand = CommandFactory.CreateAsyncCommand(ScrollToCommentView);
        ShareLinkCommand = CommandFactory.CreateAsyncCommand<object>(ShareWorkflow);
        ExpandCollapseAllCommand = CommandFactory.CreateCommand<bool>(shouldExpand => ShouldExpandAll = shouldExpand);
        JumpToCommand = CommandFactory.CreateAsyncCommand<WorkflowSection>(JumpToSection);
        ShowJumpToMenuCommand = CommandFactory.CreateCommand<object>(ShowWorkflowJumpToMenu);
        OpenHistoryLimitCommand = CommandFactory.CreateCommand(OpenHistoryLimit);
        ExportPdfCommand = CommandFactory.CreateAsyncCommand(ExportPdf);
        ShareHistoryLinkCommand = CommandFactory.CreateAsyncCommand<object>(ShareWorkflowHistory);
        AddPhotoCommand = CommandFactory.CreateCommand<object>(AddPhoto);
        NavigateToPhotoViewCommand = CommandFactory.CreateCommand<WorkflowPhotoViewModel>(vm => NavigateToPhotoDetail(vm));
        AddPhotoFromCameraCommand = CommandFactory.CreateAsyncCommand(TakeNewPhoto);
        AddPhotoFromGalleryCommand = CommandFactory.CreateAsyncCommand(AddPhotoFromGallery);
        AddPhotoFromFilesCommand = CommandFactory.CreateAsyncCommand(AddPhotoFromFiles);
        DisplayFullScreenAndAnnotate = CommandFactory.CreateCommand<WorkflowPhotoViewModel>(vm => NavigateToPhotoDetail(vm, canAnnotate: true));
        LinkDocumentsCommand = CommandFactory.CreateAsyncCommand(LinkDocuments);
        NavigateToDocumentViewCommand = CommandFactory.CreateAsyncCommand<WorkflowDocumentViewModel>(NavigateToDocumentDetail);
        AttachFilesCommand = CommandFactory.CreateAsyncCommand(AttachFiles);

        ShowWorkflowItemsFiltersCommand = CommandFactory.CreateCommand<object>(ShowWorkflowFilters);
        ToggleFilterByCurrentUserCommand = CommandFactory.CreateCommand(ToggleFilterByCurrentUser);
        ClearAllCommand = CommandFactory.CreateCommand(ClearAllFilters);
        HistorySortCommand = CommandFactory.CreateCommand(OnHistorySortChanged);
    }

    /// <summary>
    /// On a return to the screen, Photos is re-raised so the view re-reads it, and the tab and sort
    /// subscriptions that ViewWillDisappear disposed are created again. On the first appearance
    /// those subscriptions come from SetupSubscriptions.
    /// </summary>
    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        if (!isFirstTime)
        {
            Workflow.RaisePropertyChanged(nameof(Workflow.Photos)).FireAndForget();

            _tabChangeMessageToken = _messenger.Subscribe<TabIndexChangedMessage>(OnTabIndexChanged);
            _historyOrderMessageToken = _messenger.Subscribe<HistoryOrderByDateMessage>(p =>
            {
                OnHistorySortChanged();
            });
        }
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        // Filter selections are cleared when the screen goes away. The token disposal below means
        // sort and tab messages stop until the view appears again and re-subscribes them.
        _workflowHistoryFilterService.ResetFilters(_projectId, _workflowTypeId);

        _historyOrderMessageToken?.Dispose();
        _tabChangeMessageToken?.Dispose();
    }

    /// <summary>
    /// The flag holds the order the last sort produced: when it is false the list is sorted oldest
    /// first and the flag becomes true, and the next call sorts newest first. Only the current
    /// array is sorted, because a later ApplyFilters rebuilds it from
    /// FilteredWorkflowsHistoryUsingFilter in that list's order.
    /// </summary>
    private void OnHistorySortChanged()
    {
        FilteredHistoryItems = IsHistorySortedByDateAscending ? FilteredHistoryItems.OrderByDescending(h => h.Date).ToArray() : FilteredHistoryItems.OrderBy(h => h.Date).ToArray();
        IsHistorySortedByDateAscending = !IsHistorySortedByDateAscending;
    }

    /// <summary>
    /// Groups are built in the fixed order General, Description, Additional Information, Comments,
    /// Related Items. AddNotNull skips the sections the service did not report.
    /// </summary>
    private async Task InitSections()
    {
        var sections = await _workflowService.GetAvailableSections();

        var groups = new List<GroupViewModel>();
        groups.AddNotNull(CreateGeneralGroup(sections));
        groups.AddNotNull(CreateDescriptionGroup(sections));
        groups.AddNotNull(CreateAdditionalInfoGroup(sections));
        groups.AddNotNull(CreateCommentsGroup(sections));
        groups.AddNotNull(CreateRelatedItemsGroup(sections));

        Groups = groups.ToArray();
        AvailableSections = sections;
        // AvailableSections has a plain setter, so these notifications are what update the section
        // visibility bindings.
        await RaisePropertyChanged(nameof(HasPhotosSection));
        await RaisePropertyChanged(nameof(HasDocumentsSection));
        await RaisePropertyChanged(nameof(HasFilesSection));
    }

    private GroupViewModel CreateGeneralGroup(WorkflowSection sections)
    {
        if (!sections.HasFlag(WorkflowSection.General))
        {
            return null;
        }

        return new GroupViewModel(WorkflowGroup.General)
        {
            HasIcon = true,
            Sections = WorkflowSection.General
        };
    }

    private GroupViewModel CreateDescriptionGroup(WorkflowSection sections)
    {
        if (!sections.HasFlag(WorkflowSection.Description))
        {
            return null;
        }

        return new GroupViewModel(WorkflowGroup.Description)
        {
            HasIcon = true,
            Sections = WorkflowSection.Description
        };
    }

    /// <summary>
    /// One group collects photos, documents and files. Its Sections keeps only those three flags,
    /// so General | Photos | Files gives Photos | Files.
    /// </summary>
    private GroupViewModel CreateRelatedItemsGroup(WorkflowSection sections)
    {
        if (!sections.HasFlag(WorkflowSection.Photos) && !sections.HasFlag(WorkflowSection.Documents) && !sections.HasFlag(WorkflowSection.Files))
        {
            return null;
        }

        return new GroupViewModel(WorkflowGroup.RelatedItems)
        {
            HasIcon = true,
            Sections = sections & (WorkflowSection.Photos | WorkflowSection.Documents | WorkflowSection.Files)
        };
    }

    private GroupViewModel CreateAdditionalInfoGroup(WorkflowSection sections)
    {
        if (!sections.HasFlag(WorkflowSection.AdditionalInformation))
        {
            return null;
        }

        return new GroupViewModel(WorkflowGroup.AdditionalInformation)
        {
            HasIcon = true,
            Sections = WorkflowSection.AdditionalInformation
        };
    }

    private GroupViewModel CreateCommentsGroup(WorkflowSection sections)
    {
        if (!sections.HasFlag(WorkflowSection.Comments))
        {
            return null;
        }

        return new GroupViewModel(WorkflowGroup.Comments)
        {
            HasIcon = true,
            Sections = WorkflowSection.Comments
        };
    }

    /// <summary>
    /// The web link is made from the base URL, the organization and project ids, the workflow type
    /// id and the workflow id, and ends in the details view; the history link ends in history
    /// instead.
    /// </summary>
    private async Task ShareWorkflow(object originatingView)
    {
        var baseUrl = await _resourceService.GetWebAppBaseUrl();
        var url =
            $"{baseUrl}/{Project.OrganizationId}/{Project.Id}/Custom/{_workflowTypeId}/edit/{Workflow.Id}/details";

        await ShareHelper.ShareLink(originatingView, url);
    }

    private async Task ShareWorkflowHistory(object originatingView)
    {
        var baseUrl = await _resourceService.GetWebAppBaseUrl();
        var url = $"{baseUrl}/{Project.OrganizationId}/{Project.Id}/Custom/{_workflowTypeId}/edit/{Workflow.Id}/history";

        await ShareHelper.ShareLink(originatingView, url);
    }

    /// <summary>
    /// Passes both the remote URL and the local path of the photo to the share helper.
    /// </summary>
    private async Task DownloadPhoto(WorkflowPhotoViewModel photoViewModel, object originatingView)
    {
        await ShareHelper.SharePhoto(originatingView, photoViewModel.Url, photoViewModel.LocalPath);
    }

    private void ShowReferenceNumber(object originatingView)
    {
        ShowPopoverViewModel<ReferenceNumberViewModel>(originatingView, new
        {
            text = Workflow.Reference
        });
    }

    /// <summary>
    /// Modals are closed before the scroll message is published. Comments are requested with true,
    /// while JumpToSection passes false for other sections.
    /// </summary>
    private async Task ScrollToCommentView()
    {
        await CloseAllModal();
        _messenger.Publish(new WorkflowScrollToMessage(this, WorkflowSection.Comments, true));
    }

    private async Task JumpToSection(WorkflowSection section)
    {
        await CloseAllModal();
        _messenger.Publish(new WorkflowScrollToMessage(this, section, false));
    }

    /// <summary>
    /// The popover shown depends on the tab: the details menu on Details and the history menu
    /// otherwise.
    /// </summary>
    private void ShowWorkflowReportMenu(object sender)
    {
        WorkflowMenuButton = sender;
        if (SelectedTab == WorkflowTabs.Details)
        {
            ShowPopoverViewModel<WorkflowDetailMenuViewModel>(sender);
        }
        else
        {
            ShowPopoverViewModel<WorkflowHistoryMenuViewModel>(sender);
        }
    }

    /// <summary>
    /// Builds a new workflow: statuses and priorities of the type, the default priority when there
    /// is one, number 0, the matching workflow type if found, and the current account as raised-by.
    /// The id is stored at once so later steps can use it. After the save, the context is reloaded
    /// and Workflow is read from it, and only then can a pending pin be created.
    /// </summary>
    private async Task CreateNewWorkflow()
    {
        var workflow = await _workflowService.Create(_projectId);
        workflow.Statuses = await _workflowService.GetStatuses(_projectId, _workflowTypeId);
        var priorities = await _workflowService.GetPriorities(_projectId, _workflowTypeId);
        workflow.Priorities = priorities;
        workflow.ProjectWorkflowPriorityId = priorities.FirstOrDefault(p => p.IsDefault)?.Id;

        workflow.Number = 0;

        var workflowTypes = await _workflowService.GetTypes(_projectId);
        var workflowType = workflowTypes.FirstOrDefault(type => type.Id == _workflowTypeId);
        workflow.WorkflowType = workflowType;
        workflow.ProjectWorkflowTypeId = workflowType?.Id;

        _workflowId = workflow.Id;

        // The users are needed here to map the current account to its project relation id.
        // InitializeRelatedItems loads them again later.
        _projectUsers = await LoadUsers();

        workflow.ProjectUserRaisedById = _projectUsers.FirstOrDefault(u => u.UserId == CurrentAccount.Id)?.UserProjectRelationId;

        await Save(workflow);
        await _contextManager.Workflows.Load(_projectId).Safe();
        Workflow = _contextManager.Workflows.Get(workflow.Id);

        await CreateWorkflowPinIfNeeded();
    }

    /// <summary>
    /// Needs all four pin parameters and a workflow id. The pin annotation is then linked to the
    /// new workflow, deselected and redrawn. The fields are nulled on success, so a second call
    /// does nothing. Errors are logged and swallowed, so a failed pin never stops workflow
    /// creation.
    /// </summary>
    private async Task CreateWorkflowPinIfNeeded()
    {
        if (!_pinAnnotationId.HasValue || !_pinDocumentId.HasValue || !_pinPageNumber.HasValue || _pinLocation == null || !_workflowId.HasValue)
        {
            return;
        }

        try
        {
            Logger.Log(LogLevel.Info, $"Creating workflow pin for workflow {_workflowId}");

            await _workflowService.CreateWorkflowPin(
                _projectId,
                _workflowId.Value,
                _pinDocumentId.Value,
                _pinPageNumber.Value,
                _pinLocation,
                pinId: _pinAnnotationId.Value);

            var annotation = _annotationService.FindAnnotation(_pinAnnotationId.Value);
            if (annotation != null)
            {
                await _annotationService.UpdateWorkflowPinAnnotation(annotation, _workflowId.Value);
                annotation.IsPopupShown = false;
                annotation.SetState(AnnotationState.Unselected, false);
                _annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId, true);
            }

            _pinAnnotationId = null;
            _pinDocumentId = null;
            _pinPageNumber = null;
            _pinLocation = null;

            Logger.Log(LogLevel.Info, $"Successfully created workflow pin for workflow {_workflowId}");
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Error, $"Error creating workflow pin: {ex.Message}", ex);
        }
    }

    private async Task<User[]> LoadUsers()
    {
        return (await _projectService.GetUsers(_projectId, false, true, false)).ToArray();
    }

    /// <summary>
    /// Subscribes before the date screen opens, so the reply is not missed.
    /// </summary>
    private void SubscribeToSelectDateUpdates()
    {
        _requiredDateUpdatedMessageToken = _messenger.Subscribe<DateUpdateMessage>(
            msg => OnDateUpdated(msg.SelectedDate)
        );
    }

    /// <summary>
    /// The picker starts at the required date, or at the current time when none is set.
    /// </summary>
    private void OnDateSelected()
    {
        SubscribeToSelectDateUpdates();
        var reportDate = Workflow.DateRequired ?? DateTimeOffset.Now;
        ShowViewModel<DailyReportSelectDateViewModel, ReportDateModel>(new ReportDateModel { ReportDate = reportDate });
    }

    private void ShowStatusInfo(object sender) => ShowPopoverViewModel<WorkflowStatusInfoViewModel>(sender, new
    {
        id = Workflow.Id
    });

    /// <summary>
    /// The token is disposed on the first reply. A result at DateTime.MinValue is taken as no
    /// selection. Setting DateRequired starts the throttled autosave.
    /// </summary>
    private void OnDateUpdated(DateTimeOffset selectedDate)
    {
        _requiredDateUpdatedMessageToken?.Dispose();

        if (selectedDate.Date == DateTime.MinValue)
            return;

        Workflow.DateRequired = selectedDate;
    }

    private void ShowWorkflowJumpToMenu(object sender) => ShowPopoverViewModel<WorkflowJumpToMenuViewModel>(sender);

    /// <summary>
    /// The target address is read from the localized strings.
    /// </summary>
    private void OpenHistoryLimit() => DeviceInfo.OpenUrl(Localize("workflow_history_limit_link"));

    /// <summary>
    /// CreateNewWorkflow passes its new entity before Workflow exists. Other callers save the
    /// current view model converted to an entity.
    /// </summary>
    private async Task Save(Client.Entities.Workflow.Workflow workflow = null)
    {
        await _workflowService.Update(workflow ?? Workflow.ToWorkflow());
    }

    /// <summary>
    /// Read-only workflow types use a localized title built from their singular name, so "Site
    /// Issue" looks up "site_issue_localized_title_singular". Other types show the name as it is.
    /// The result of the export call picks between the success and error messages.
    /// </summary>
    private async Task ExportPdf()
    {
        var pdfTitle = _workflow.WorkflowType.IsReadOnly ? Localize($"{_workflow.WorkflowType.NameSingular.Replace(" ", "_").ToLower()}_localized_title_singular") : _workflow.WorkflowType.NameSingular;
        if (await _workflowService.GeneratePdfExport(_projectId, _workflowId.Value))
        {
            await AsyncAlert.ShowSystem(string.Format(Localize("workflow_export_pdf_title"), pdfTitle), Localize("daily_report_export_details_message"), Localize("ok"), null);
        }
        else
        {
            await AsyncAlert.ShowSystem(string.Format(Localize("workflow_export_pdf_title"), pdfTitle), Localize("error_generating_pdf"), Localize("ok"), null);
        }
    }

    /// <summary>
    /// Closes open modals, then shows the add-photo menu from the tapped view.
    /// </summary>
    private void AddPhoto(object sender)
    {
        CloseAllModal();
        ShowPopoverViewModel<AddPhotoMenuViewModel>(sender);
    }

    /// <summary>
    /// The selected files replace the workflow's current file set rather than being added to it.
    /// </summary>
    private async Task AttachFiles()
    {
        var selectedFiles = await ShowViewModelWithResult<WorkflowSelectFileViewModel, WorkflowSelectFileViewModel.Params, IList<BaseSelectableFileViewModel<WorkflowFile>>>(new WorkflowSelectFileViewModel.Params
        {
            WorkflowId = Workflow.Id,
            ProjectId = _projectId
        });

        var files = selectedFiles.Select(f => f.ToFile()).ToArray();
        Workflow.ReplaceFiles(_storageInfo, files);
    }

    /// <summary>
    /// Deletes through the service before removing the file view model from the workflow.
    /// </summary>
    private async Task DeleteFile(WorkflowFileViewModel file)
    {
        var workflowFile = file.ToFile();
        await _workflowService.DeleteFile(workflowFile);
        Workflow.DeleteFile(file);
    }

    /// <summary>
    /// If the local file cannot be deleted, this is only logged; the server delete and the view
    /// model removal still go ahead.
    /// </summary>
    private async Task DeletePhoto(WorkflowPhotoViewModel photo)
    {
        if (!_photoManager.DeleteFile(photo.LocalPath))
        {
            Logger.Log(LogLevel.Error, "Unable to delete photo " + photo.Title + " with local path " + photo.LocalPath);
        }

        await _workflowService.DeletePhoto(photo.ToWorkflowPhoto());
        Workflow.DeletePhoto(photo);
    }

    private void NavigateToPhotoDetail(WorkflowPhotoViewModel photoViewModel, bool canAnnotate = false)
    {
        ShowPhotoFullScreen(photoViewModel, canAnnotate);
    }

    /// <summary>
    /// A null result means no photo was taken. The photo is saved as a workflow photo entity first.
    /// If the user asked to edit it, it opens full screen with annotation on; otherwise it is
    /// inserted at once. The creator name uses FirstOrFormerUser, which gets the creator's id as
    /// its second argument.
    /// </summary>
    private async Task TakeNewPhoto()
    {
        var imageResult = await _photoService.TakeNewPhoto();
        if (imageResult == null)
        {
            return;
        }

        var savedPhotos = await SaveReportPhotoEntities([imageResult]);
        var cameraPhoto = savedPhotos.Safe().FirstOrDefault();

        if (cameraPhoto == null)
        {
            Logger.Log(LogLevel.Error, "TakeNewPhoto: local save of photo entity returns null");
            await ShowGenericErrorMessage();
            return;
        }

        if (imageResult.ShouldEdit)
        {
            var cameraPhotoVm = new WorkflowPhotoViewModel(cameraPhoto, _storageInfo, true, _projectUsers.FirstOrFormerUser(x => x.UserId == cameraPhoto.UserCreatedId, cameraPhoto.UserCreatedId)?.FullName, true);
            DisplayFullScreenAndAnnotate.ExecuteIfPossible(cameraPhotoVm);
        }
        else
        {
            InsertPhoto(cameraPhoto);
        }
    }

    /// <summary>
    /// An empty selection gives an empty array from SaveReportPhotoEntities, so nothing is added.
    /// </summary>
    private async Task AddPhotoFromGallery()
    {
        var savedPhotos = await SaveReportPhotoEntities(await _photoService.SelectNewPhoto());
        InsertPhotos(savedPhotos);
    }

    private async Task AddPhotoFromFiles()
    {
        var savedPhotos = await SaveReportPhotoEntities(await _photoService.SelectFiles());
        InsertPhotos(savedPhotos);
    }

    /// <summary>
    /// Handles photos coming back through the messenger. Only workflow photos are saved and
    /// inserted; other photo types are ignored.
    /// </summary>
    private void InsertPhoto(IPhotoViewModel photo)
    {
        if (photo is WorkflowPhotoViewModel workflowPhoto)
        {
            var workflowPhotoModel = workflowPhoto.ToWorkflowPhoto();
            _workflowService.UpdatePhoto(workflowPhotoModel);
            InsertPhotos(new[] { workflowPhotoModel });
        }
    }

    private void InsertPhoto(WorkflowPhoto photo)
    {
        InsertPhotos(new[] { photo });
    }

    /// <summary>
    /// Starts the check for pending uploads without awaiting it, then adds the photos to the
    /// workflow's collection.
    /// </summary>
    private void InsertPhotos(WorkflowPhoto[] photos)
    {
        _photoService.CheckAndUploadPendings().FireAndForget();
        Workflow.InsertPhotos(_storageInfo, _projectUsers, photos);
    }

    private async Task UpdatePhoto(IPhotoViewModel photo)
    {
        if (photo is WorkflowPhotoViewModel viewModel)
        {
            await _workflowService.UpdatePhoto(viewModel.ToWorkflowPhoto());
        }
    }

    /// <summary>
    /// Skips the service call when there are no images, and returns an empty array instead.
    /// </summary>
    private async Task<WorkflowPhoto[]> SaveReportPhotoEntities(ImageResult[] imageResults)
    {
        if (imageResults.None())
        {
            return Array.Empty<WorkflowPhoto>();
        }

        return await _workflowService.CreatePhotos(Workflow.ProjectId, Workflow.Id, imageResults);
    }

    private void ShowPhotoFullScreen(WorkflowPhotoViewModel photoVm, bool canAnnotatePhoto = false)
    {
        // The whole photo collection goes to the preview along with the current photo.
        ShowViewModel<PhotoPreviewViewModel, global::Models.Navigation.PhotoPreviewNavModel>(new global::Models.Navigation.PhotoPreviewNavModel { CanAnnotatePhoto = canAnnotatePhoto, Photos = Workflow.Photos, CurrentPhoto = photoVm });
    }

    /// <summary>
    /// The photo is found by id in the workflow's collection. If no workflow photo matches, null is
    /// passed on to the handler.
    /// </summary>
    private void HandlePhotoMenuAction(PhotoMenuActionMessage message)
    {
        var photo = Workflow.Photos.FirstOrDefault(p => p.Id == message.PhotoId) as WorkflowPhotoViewModel;
        switch (message.PhotoMenuAction)
        {
            case PhotoMenuAction.Edit:
                NavigateToPhotoDetail(photo);
                break;
            case PhotoMenuAction.Download:
                DownloadPhoto(photo, message.Parameter).FireAndForget();
                break;
            case PhotoMenuAction.Delete:
                DeletePhoto(photo).FireAndForget();
                break;
        }
    }

    /// <summary>
    /// Does nothing when no documents were selected. Documents already linked, matched by document
    /// id, are filtered out before linking, so with A linked and A and B selected only B is sent.
    /// Only the documents the service returns are inserted.
    /// </summary>
    private async Task LinkDocuments()
    {
        var selectedDocuments = await ShowViewModelWithResult<LinkDocumentsRootViewModel, LinkDocumentsBaseViewModel.Params, IList<DocumentItemViewModel>>(new LinkDocumentsBaseViewModel.Params {
            ProjectId = _project.Id
        });

        if (selectedDocuments.None()) return;

        var linkedDocuments = await _workflowService.LinkDocuments(
            _workflow.Id,
            selectedDocuments.Safe()
                .Where(sd => Workflow.Documents.None() || Workflow.Documents.All(d => d.Document == null || (d.Document != null && d.Document.Id != sd.Document.Id)))
                .Select(d => d.Document)
                .ToArray()
        );

        if (!linkedDocuments.None())
        {
            var isWorkflowPinsEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.WorkflowPins).SafeOrDefault();
            Workflow.InsertDocuments(_storageInfo, _projectUsers, linkedDocuments, false, isWorkflowPinsEnabled);
        }
    }

    /// <summary>
    /// Only workflow document view models are handled. Open shows viewer-supported documents in the
    /// app, and downloads any other type so it can be handed to an external app. Update refreshes
    /// the row before it persists the change. Delete is started without being awaited.
    /// </summary>
    private async Task HandleDocumentAction(LinkedDocumentActionMessage msg)
    {
        if (msg.LinkedDocument is not WorkflowDocumentViewModel linkedDocument)
            return;

        var originalDocument = linkedDocument.Document;
        var reportDocument = linkedDocument;

        switch (msg.Action)
        {
            case LinkedDocumentAction.Edit:
                await NavigateToDocumentDetail(reportDocument);
                break;
            case LinkedDocumentAction.Share:
                await ShareDocument(reportDocument, msg.Sender);
                break;
            case LinkedDocumentAction.Open:
                var openTask = reportDocument.IsViewerSupported ? OpenDocument(originalDocument) : OpenWith(originalDocument, msg.Sender);
                await openTask;
                break;
            case LinkedDocumentAction.Delete:
                DeleteDocument(reportDocument).FireAndForget();
                break;
            case LinkedDocumentAction.MoreInfo:
                await ShowRestrictedAccess(reportDocument);
                break;
            case LinkedDocumentAction.Update:
                Workflow.RefreshDocument(reportDocument);
                await _workflowService.UpdateDocument(linkedDocument.ToWorkflowDocument());
                break;
            case LinkedDocumentAction.Download:
                await Download(originalDocument);
                break;
            default:
                Logger.Log(LogLevel.Error, $"Unable to perform document more info action. Action not found.");
                break;
        }
    }

    /// <summary>
    /// Builds the folder path of the document so the folder browser can open it in place. Modals
    /// are closed before navigating.
    /// </summary>
    private async Task OpenDocument(Document originalDocument)
    {
        var folderIds = await _folderService.GetParentFolderStructure(originalDocument);
        var docNavModel = new DocumentNavigationModel
        {
            ProjectId = originalDocument.ProjectId,
            FolderIds = folderIds,
            DocumentId = originalDocument.Id
        };

        await CloseAllModal();
        ShowViewModelAndClearTop<FolderViewModel>(typeof(HomeViewModel), new
        {
            projectId = originalDocument.ProjectId,
            docNavModel = docNavModel.Serialize()
        });
    }

    /// <summary>
    /// An empty path means the download failed, so nothing is opened. The new handle replaces and
    /// disposes any earlier one.
    /// </summary>
    private async Task OpenWith(Document originalDocument, object originatingView)
    {
        var targetFilename = await DownloadDocumentToTempLocation(originalDocument);
        if (string.IsNullOrEmpty(targetFilename))
            return;

        _openWithDisposable.Disposable = _fileManager.OpenWith(targetFilename, originatingView);
    }

    /// <summary>
    /// A document that has finished downloading is used from its stored path. Otherwise it goes to
    /// a share cache folder named after the document id, and a file already there is used again
    /// without downloading.
    /// </summary>
    private async Task<string> DownloadDocumentToTempLocation(Document document)
    {
        var targetFilename = string.Empty;
        if (document.DownloadStatus == DownloadStatus.Completed)
        {
            targetFilename = _documentDownloadService.GetFilePath(document);
        }
        else
        {
            var targetPath = _downloadCache.GetShareCacheTempFileName(document.Id.ToString());
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }

            targetFilename = Path.Combine(targetPath, document.OriginalFileName);
            if (!File.Exists(targetFilename))
            {
                using (Progress(true, true, "progress_loading"))
                {
                    // On a failed download any partial file is removed and an empty path is returned.
                    await _documentService.DownloadDocument(document, targetFilename).Safe($"Unable to download document {document.Id}", _ =>
                    {
                        File.Delete(targetFilename);
                        targetFilename = string.Empty;
                    });
                }
            }
        }

        return targetFilename;
    }

    /// <summary>
    /// Writes the document into the target that the file manager supplies. If the document finished
    /// downloading but its file is missing, nothing is copied; otherwise it is fetched from the
    /// service straight into the target.
    /// </summary>
    private async Task Download(Document originalDocument)
    {
        await _fileManager.DownloadFileTo(originalDocument.OriginalFileName, async target =>
        {
            if (originalDocument.DownloadStatus == DownloadStatus.Completed)
            {
                var path = _documentDownloadService.GetFilePath(originalDocument);
                if (File.Exists(path))
                {
                    await using var source = File.OpenRead(path);
                    await source.CopyToAsync(target);
                }
            }
            else
            {
                using (Progress(true, true, "progress_loading"))
                {
                    await _documentService.DownloadDocument(originalDocument, target).Safe($"Unable to download document {originalDocument.Id}");
                }
            }
        });
    }

    /// <summary>
    /// Viewer-supported documents get a web viewer URL, and others get the URL of their parent
    /// folder. A missing organization id becomes the default Guid.
    /// </summary>
    private async Task ShowRestrictedAccess(WorkflowDocumentViewModel reportDocument)
    {
        var shareUrl = reportDocument.IsViewerSupported
            ? await _resourceService.GetDocumentViewerWebUrl(Project.OrganizationId.GetValueOrDefault(), Project.Id, reportDocument.ParentFolderId, reportDocument.ProjectDocumentId)
            : await _resourceService.GetFolderWebUrl(Project.OrganizationId.GetValueOrDefault(), Project.Id, reportDocument.ParentFolderId);

        await ShowViewModelAsync<RestrictedAccessViewModel, RestrictedAccessViewModel.Params>(new RestrictedAccessViewModel.Params
        {
            DocumentShareUrl = shareUrl
        });
    }

    private async Task ShareDocument(WorkflowDocumentViewModel document, object originatingView)
    {
        // Viewer-supported documents are shared as a link to an exported PDF. Other documents are
        // shared as the file itself.
        var shareTask = document.IsViewerSupported ? ShareDocumentLink(document.Document, originatingView) : ShareDocumentData(document.Document, originatingView);
        await shareTask;
    }

    /// <summary>
    /// The export includes the visible layers and issues and this document's workflow pins. When
    /// the export gives no URL, an error alert is shown instead of the share popover.
    /// </summary>
    private async Task ShareDocumentLink(Document document, object originatingView)
    {
        var layers = await _annotationService.GetVisibleLayers(true);
        var issues = _annotationService.GetVisibleIssues();
        var pins = await GetWorkflowPins(document.Id);

        var exportPdf = await _exportService.ExportDocument(
            document.Id,
            null,
            layers.Select(l => l.Id).ToList(),
            issues.Select(i => i.Id).ToList(),
            workflowPinIds: pins?.Select(p => p.Id).ToList());

        if (exportPdf != null && !string.IsNullOrWhiteSpace(exportPdf.Url))
        {
            await NavigationService.ChangePresentation(new ShowShareMessagePopoverViewModelHint(
                originatingView,
                string.Format(Localize("share_mailsubject"), document.Name),
                string.Format(Localize("share_mailfullsheetbody"), exportPdf.Url),
                exportPdf.Url,
                exportPdf.FileName));
        }
        else
        {
            await _asyncAlert.ShowSystem(Localize("share_exportpdferrortitle"), Localize("share_exportpdferrormessage"), Localize("ok"));
        }
    }

    private async Task ShareDocumentData(Document document, object originatingView)
    {
        // The same temp download as open-with. If it fails, the share popover is not shown.
        var targetFilename = await DownloadDocumentToTempLocation(document);
        if (string.IsNullOrEmpty(targetFilename))
            return;
        await NavigationService.ChangePresentation(new ShowShareFilePopoverViewModelHint(originatingView, targetFilename, document.OriginalFileName, FileType.Any));
    }

    /// <summary>
    /// Restricted documents go to the access screen. Others open in the preview, which gets the
    /// whole document list so it can page through it.
    /// </summary>
    private async Task NavigateToDocumentDetail(WorkflowDocumentViewModel documentViewModel)
    {
        if (documentViewModel.IsRestrictedAccess)
        {
            await ShowRestrictedAccess(documentViewModel);
        }
        else
        {
            await ShowViewModelAsync<DocumentPreviewViewModel, DocumentPreviewNavModel>(new DocumentPreviewNavModel
            {
                Documents = Workflow.Documents,
                CurrentDocument = documentViewModel,
                ProjectRole = _project.ProjectRole,
                ProjectTimezone = _project.Timezone
            });
        }
    }

    /// <summary>
    /// The server link is removed first, then the row.
    /// </summary>
    private async Task DeleteDocument(WorkflowDocumentViewModel document)
    {
        await _workflowService.DeleteLinkedDocument(document.ToWorkflowDocument());
        Workflow.DeleteDocument(document);
    }

    private void ShowWorkflowFilters(object originatingView)
    {
        ShowPopoverViewModel<WorkflowHistoryItemsFiltersViewModel>(originatingView, new
        {
            ProjectId = Project.Id,
            WorkflowTypeId = _workflowTypeId
        });
    }

    /// <summary>
    /// Flips the toggle first, because FilterByCurrentUser reads its new value to decide whether to
    /// add or remove the pill.
    /// </summary>
    private void ToggleFilterByCurrentUser()
    {
        IsFilteredByCurrentUser = !IsFilteredByCurrentUser;
        FilterByCurrentUser();

        RaiseFilterPropertyChanged();
    }

    /// <summary>
    /// The current user's pill is found by comparing its filter id with the account id. Turning the
    /// toggle off removes that pill and deselects the value. Turning it on adds a pill only when
    /// none exists yet.
    /// </summary>
    private void FilterByCurrentUser()
    {
        var assignee = WorkflowFilters?.FirstOrDefault(w => w?.SelectedFilterId == CurrentAccount.Id);

        if (!IsFilteredByCurrentUser)
        {
            if (assignee != null)
            {
                WorkflowFilters?.Remove(assignee);
            }
            SetAssigneeSelectedInFilters(false);
        }
        // This runs when the toggle has just gone on and no pill was found.
        else if (assignee == null)
        {
            var model = new WorkflowFilterPillViewModel
            {
                Prefix = Localize("workflow_filter_assignees"),
                SelectedFilterText = CurrentAccount.FullName,
                SelectedFilterId = CurrentAccount.Id
            };
            WorkflowFilters?.Add(model);
            SetAssigneeSelectedInFilters(true);
        }
    }

    /// <summary>
    /// Clears only the pills, the toggle and the search text. Setting the text re-runs
    /// ApplyFilters; the values selected in the history filter service are not changed here.
    /// </summary>
    private void ClearAllFilters()
    {
        WorkflowFilters?.Clear();
        IsFilteredByCurrentUser = false;
        FilterText = string.Empty;
        RaiseFilterPropertyChanged();
    }

    /// <summary>
    /// Changes only the first assignee value that belongs to the current user. It stores the change
    /// in the service and reruns RefreshItems with that value's id, or with no ids when
    /// deselecting.
    /// </summary>
    public void SetAssigneeSelectedInFilters(bool selected)
    {
        if (_workflowHistoryFilterService.WorkflowFilterValues == null)
        {
            return;
        }

        foreach (var filterValue in this._workflowHistoryFilterService.WorkflowFilterValues)
        {
            if (filterValue.FilterType is WorkflowFilterType.Assignee && filterValue.IsCurrentUser)
            {
                filterValue.Selected = selected;
                _workflowHistoryFilterService.UpdateFilters(filterValue.Id, filterValue.Selected);

                var historyFilterList = !filterValue.Selected ? new ObservableList<Guid>() : new ObservableList<Guid> { filterValue.Id };
                RefreshItems(historyFilterList);
                break;
            }
        }
    }

    /// <summary>
    /// With no history it returns and leaves the pills as they are. User filters keep items created
    /// by any selected user. Each field filter then matches a comma-separated list of field names,
    /// and the matches are appended in turn, so an item matched by two field filters is added
    /// twice. With no ids, the full history is used.
    /// </summary>
    public void RefreshItems(ObservableList<Guid> workflowFilteredValueIds)
    {
        if (HistoryItems == null || !HistoryItems.Any())
        {
            return;
        }

        var filteredWorkflowsHistory = new List<HistoryItemViewModel>();

        if (workflowFilteredValueIds != null && workflowFilteredValueIds.Any())
        {
            var selectedFilterValues = _workflowHistoryFilterService.WorkflowFilterValues
                .SelectMany(originalValue => workflowFilteredValueIds, (originalValue, value) => new { originalValue, value })
                .Where(a => a.value == a.originalValue.Id)
                .Select(a => a.originalValue)
                .ToList();

            var historyUserFilters =
                selectedFilterValues.Where(f => f.FilterType == WorkflowFilterType.HistoryItemCreatedByUser).ToList();

            var historyFieldFilters =
                selectedFilterValues.Where(f => f.FilterType == WorkflowFilterType.HistoryItemField).ToList();

            var intermediateFilteredWorkflowsHistory = historyUserFilters.Any() ?
                HistoryItems.Where(w => historyUserFilters.Any(f => w.User.Id == f.ValueId)).ToList() :
                HistoryItems.ToList();

            if (historyFieldFilters.Any())
            {
                var fieldFilteredHistory = historyFieldFilters.SelectMany(f =>
                {
                    // For example, a Field of "Title,Description" matches items whose field is
                    // either name.
                    var filterValueList = f.Field.Split(",");
                    return intermediateFilteredWorkflowsHistory.Where(w => filterValueList.Contains(w.Field));
                }).ToList();
                filteredWorkflowsHistory.AddRange(fieldFilteredHistory);
            }
            else
            {
                filteredWorkflowsHistory.AddRange(intermediateFilteredWorkflowsHistory);
            }
        }
        else
        {
            filteredWorkflowsHistory = HistoryItems.ToList();
        }

        // The pills are rebuilt from every value selected in the service, not only the ids passed
        // in. Field values get the history filter prefix and user values the changed-by prefix.
        WorkflowFilters.Clear();
        FilteredWorkflowsHistoryUsingFilter = filteredWorkflowsHistory.ToArray();
        ActiveFiltersCount = _workflowHistoryFilterService.WorkflowFilterValues.Count(v => v.Selected);
        var selectedFilters = _workflowHistoryFilterService.WorkflowFilterValues.Where(v => v.Selected);
        foreach (var selectedFilter in selectedFilters)
        {
            WorkflowFilters.Add(new WorkflowFilterPillViewModel
            {
                Prefix = selectedFilter.FilterType == WorkflowFilterType.HistoryItemField ? Localize("workflow_history_filter_header") : Localize("workflowhistoryfieldfilter_changedby"),
                IsGrouping = true,
                SelectedFilterText = selectedFilter.Title,
                SelectedFilterId = selectedFilter.Id
            });
        }

        ApplyFilters();
    }

    /// <summary>
    /// Only FiltersCount depends on the filter state, so it is the only property raised here.
    /// </summary>
    private void RaiseFilterPropertyChanged()
    {
        RaisePropertyChanged(nameof(FiltersCount));
    }

    /// <summary>
    /// Returns the pins placed on one document, for the PDF export in ShareDocumentLink.
    /// </summary>
    private async Task<WorkflowPin[]> GetWorkflowPins(Guid documentId)
    {
        return await _workflowService.GetWorkflowPinsForDocument(documentId);
    }
}
