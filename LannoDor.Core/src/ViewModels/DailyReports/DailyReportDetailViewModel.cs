/*
 * Drives the detail screen for one daily report. Prepare stores the report id. Initialize then
 * reads the report view model from the context manager, loads the project, wires store and
 * messenger subscriptions, builds the section groups the project enables, and finally loads
 * weather, resource lookups, photos and documents. The report view model held in DailyReport is
 * the shared state that most properties, commands and handlers read. When the store pushes a new
 * instance for the same id, ReloadDailyReport swaps it in and repeats the report-level setup.
 * Commands gate on permission and "none" flags of the report, and toggles and status changes
 * re-raise the dependent properties and CanExecute states so bindings follow the new state.
 */
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Extensions;
using global::Models.Navigation;
using global::Models.Notifications.Payloads;
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Extensions;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Enums;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Enums.Documents;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Messages.DailyReports;
using LannoDor.Core.Messages.Documents;
using LannoDor.Core.Messages.Photos;
using LannoDor.Core.Models;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModels.DailyReports.Groups;
using LannoDor.Core.ViewModels.DailyReports.Modals;
using LannoDor.Core.ViewModels.DailyReports.Popovers;
using LannoDor.Core.ViewModels.Documents.Modals;
using LannoDor.Core.ViewModels.Modals;
using LannoDor.Core.ViewModels.PhotosExplorer.Modals;
using LannoDor.Core.ViewModels.PhotosExplorer.Popovers;
using LannoDor.Core.ViewModelsContext;
using LannoDor.Database.Entities;
using User = LannoDor.Database.Entities.User;
using LannoDor.Settings;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.DailyReports;

/// <summary>
/// Navigated to with the report's Guid. All services arrive through the primary constructor and are
/// copied into readonly fields below. It implements IAddPhotoMenuCallerViewModel so the add-photo
/// popover can call back into the camera, gallery and file commands declared here.
/// </summary>
public class DailyReportDetailViewModel(
    IDailyReportService dailyReportService,
    IConnectivityService connectivityService,
    IProjectService projectService,
    IFolderService folderService,
    IResourceService resourceService,
    IPhotoService photoService,
    IContextManager contextManager,
    IPhotoManager photoManager,
    IDocumentService documentService,
    IAnnotationService annotationService,
    IExportService exportService,
    IAsyncAlert alertService,
    ILannoDorFileDownloadCache downloadCache,
    IFileManager fileManager,
    IDocumentDownloadService documentDownloadService,
    IFeatureService featureService,
    IWorkflowService workflowService)
    : BaseViewModel<Guid>, IAddPhotoMenuCallerViewModel
{
    private readonly IDailyReportService _dailyReportService = dailyReportService;
    private readonly IConnectivityService _connectivityService = connectivityService;
    private readonly IProjectService _projectService = projectService;
    private readonly IFolderService _folderService = folderService;
    private readonly IResourceService _resourceService = resourceService;
    private readonly IPhotoService _photoService = photoService;
    private readonly IContextManager _contextManager = contextManager;
    private readonly IPhotoManager _photoManager = photoManager;
    private readonly IDocumentService _documentService = documentService;
    private readonly IExportService _exportService = exportService;
    private readonly IAnnotationService _annotationService = annotationService;
    /// <summary>
    /// The alert service injected here is used only by ShareDocumentLink. Export, delete and status
    /// dialogs go through the inherited AsyncAlert instead.
    /// </summary>
    private readonly IAsyncAlert _asyncAlert = alertService;
    private readonly ILannoDorFileDownloadCache _downloadCache = downloadCache;
    private readonly IFileManager _fileManager = fileManager;
    private readonly IDocumentDownloadService _documentDownloadService = documentDownloadService;
    private readonly IFeatureService _featureService = featureService;
    private readonly IWorkflowService _workflowService = workflowService;

    /// <summary>
    /// Set in Prepare before Initialize runs. It filters store updates to this report and is passed
    /// to the status-info popover and the edit-details modal.
    /// </summary>
    private Guid _dailyReportId;
    /// <summary>
    /// Filled by InitializeRelatedItems. It is reused whenever photos or documents are inserted
    /// later, so those insertions expect related items to have loaded first.
    /// </summary>
    private StorageInfo _storageInfo;
    /// <summary>
    /// Filled by InitializeRelatedItems. Reporter, Reviewer and photo creator names resolve against
    /// it, so they return null or fall back until it is loaded.
    /// </summary>
    private LannoDor.Database.Entities.User[] _projectUsers;

    #region Properties

    /// <summary>
    /// Holds the groups built by InitSections, in display order. Groups the project does not enable
    /// are absent rather than null entries.
    /// </summary>
    private GroupViewModel[] _groups;
    public GroupViewModel[] Groups
    {
        get { return _groups; }
        set { SetProperty(ref _groups, value); }
    }

    /// <summary>
    /// Each lookup yields null when InitSections built no group of that type for this project. The
    /// group-level toggle methods read IsNone from these results.
    /// </summary>
    private GroupViewModel EventsGroup => Groups.FirstOrDefault(g => g.Type == DailyReportGroup.Events);
    private GroupViewModel ResourcesGroup => Groups.FirstOrDefault(g => g.Type == DailyReportGroup.Resources);
    private GroupViewModel RelatedItemsGroup => Groups.FirstOrDefault(g => g.Type == DailyReportGroup.RelatedItems);

    private DailyReportViewModel _dailyReport;
    public DailyReportViewModel DailyReport
    {
        get { return _dailyReport; }
        set
        {
            // SetProperty returns true only when the reference changes. A reload with a new
            // instance therefore re-raises every status-dependent property and CanExecute. The
            // task is not awaited.
            if (SetProperty(ref _dailyReport, value))
            {
                RaiseReportStatusPropertiesChanged().FireAndForget();
            }
        }
    }

    private Project _project;
    public Project Project
    {
        get { return _project; }
        set
        {
            // The weather unit comes from the project settings, so a new project also re-raises
            // WeatherUnitType along with the status-dependent flags.
            if (SetProperty(ref _project, value))
            {
                RaiseReportStatusPropertiesChanged().FireAndForget();
                RaisePropertyChanged(nameof(WeatherUnitType)).FireAndForget();
            }
        }
    }

    /// <summary>
    /// True only while the report is in review, the current user is its reviewer, and the report
    /// date equals today's local date. On any other day, or for other roles, the banner stays
    /// hidden.
    /// </summary>
    public bool ShowUpdateBanner => DailyReport.Status == ReportStatus.InReview &&
                                    DateTimeOffset.Now.Date == DailyReport.DateReport.Date &&
                                    DailyReport.IsReviewer;
    /// <summary>
    /// Weather is shown only when the report already carries weather data and GetWeatherStatus also
    /// reports it as available. For example, a locked or future report hides it even if data
    /// exists.
    /// </summary>
    public bool ShowWeather => DailyReport.HasWeather && GetWeatherStatus() == WeatherStatus.Available;

    /// <summary>
    /// Falls back to Imperial when the project has no settings or no weather unit set.
    /// </summary>
    public UnitType WeatherUnitType => Project.Settings?.WeatherUnit ?? UnitType.Imperial;

    /// <summary>
    /// On phones it uses a short month, two-digit day and year pattern. Other form factors use the
    /// culture's long date pattern "D". Both format in the current language's culture.
    /// </summary>
    public string SubTitle => DeviceInfo.FormFactor == FormFactor.Phone
        ? DailyReport.DateReport.ToString("MMM dd, yyyy", TextProvider.CurrentLanguage)
        : DailyReport.DateReport.ToString("D", TextProvider.CurrentLanguage);

    public string Title => Localize(nameof(LannoDor.Core.Strings.daily_reports_title));

    /// <summary>
    /// Commit is for reporters on in-progress reports with no reviewer. Submit has no reviewer
    /// condition. Example: a reporter on an in-progress report with no reviewer gets CanCommit true
    /// and CanSubmit true, so IsSubmitVisible is false and only commit shows. Once a reviewer is
    /// set, CanCommit turns false and submit becomes visible.
    /// </summary>
    public bool CanCommit => DailyReport.IsReporter && DailyReport.Status == ReportStatus.InProgress && !DailyReport.HasReviewer;
    public bool CanReview => DailyReport.IsReviewer && DailyReport.Status == ReportStatus.InReview;
    public bool CanSubmit => DailyReport.IsReporter && DailyReport.Status == ReportStatus.InProgress;
    public bool IsSubmitVisible => CanSubmit && !CanCommit;

    /// <summary>
    /// Adding to a section needs edit rights and requires that the section is not marked "none".
    /// The Add* methods clear the none flag themselves before opening the editor.
    /// </summary>
    public bool CanAddWorkforce => !DailyReport.WorkforceIsNone && DailyReport.CanEditSectionData;
    public bool CanAddVisitor => !DailyReport.VisitorsIsNone && DailyReport.CanEditSectionData;
    public bool CanAddEquipment => !DailyReport.EquipmentIsNone && DailyReport.CanEditSectionData;
    public bool CanAddObservations => !DailyReport.ObservationsIsNone && DailyReport.CanEditSectionData;
    public bool CanAddHealthSafety => !DailyReport.HealthSafetyIsNone && DailyReport.CanEditSectionData;
    public bool CanAddDelivery => !DailyReport.DeliveryIsNone && DailyReport.CanEditSectionData;

    public bool CanAddPhotos => !DailyReport.PhotosIsNone && DailyReport.CanEditSectionData;
    public bool CanLinkDocuments => !DailyReport.DocumentsIsNone && DailyReport.CanEditSectionData;

    /// <summary>
    /// The add menu opens if either section data or general comments can be edited, so a user
    /// limited to comments still reaches it.
    /// </summary>
    public bool CanAddToReport => DailyReport.CanEditSectionData || DailyReport.CanEditGeneralComments;

    public WeatherStatus WeatherStatus => GetWeatherStatus();

    /// <summary>
    /// A section counts as settled when it has entries or was explicitly marked as having none.
    /// GetConfirmParams uses the same pair of conditions to find missing sections.
    /// </summary>
    public bool HasWorkForceOrWorkforceIsNone => DailyReport.HasWorkforce || DailyReport.WorkforceIsNone;
    public bool HasEquipmentOrEquipmentIsNone => DailyReport.HasEquipment || DailyReport.EquipmentIsNone;
    public bool HasPhotosOrPhotosIsNone => DailyReport.HasPhotos || DailyReport.PhotosIsNone;
    public bool HasDocumentsOrDocumentsIsNone => DailyReport.HasDocuments || DailyReport.DocumentsIsNone;
    public bool HasObservationsOrObservationsIsNone => DailyReport.HasObservations || DailyReport.ObservationsIsNone;
    public bool HasHealthSafetyOrHealthSafetyIsNone => DailyReport.HasHealthSafety || DailyReport.HealthSafetyIsNone;
    public bool HasDeliveryOrDeliveryIsNone => DailyReport.HasDelivery || DailyReport.DeliveryIsNone;
    public bool HasVisitorsOrVisitorsIsNone => DailyReport.HasVisitors || DailyReport.VisitorsIsNone;

    /// <summary>
    /// Settled or read-only sections show a count title, for example the workforce title formatted
    /// with 3 for three entries. An editable section that is neither filled nor marked none shows
    /// the "any" prompt instead. The other section titles below follow the same rule with their own
    /// collections and keys.
    /// </summary>
    public string WorkforceTitle => HasWorkForceOrWorkforceIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("workforce_section_title"), DailyReport.Workforces.Safe().Count())
        : Localize("workforce_any");

    public string EquipmentTitle => HasEquipmentOrEquipmentIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("equipment_section_title"), DailyReport.Equipment.Safe().Count())
        : Localize("equipment_any");

    public string PhotosTitle => HasPhotosOrPhotosIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("photos_section_title"), DailyReport.Photos.Safe().Count())
        : Localize("photos_any");

    public string DocumentsTitle => HasDocumentsOrDocumentsIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("documents_section_title"), DailyReport.Documents.Safe().Count())
        : Localize("documents_any");

    public string ObservationsTitle => HasObservationsOrObservationsIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("observations_section_title"), DailyReport.Observations.Safe().Count())
        : Localize("observations_any");

    public string HealthSafetyTitle => HasHealthSafetyOrHealthSafetyIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("health_safety_section_title"), DailyReport.HealthSafety.Safe().Count())
        : Localize("health_safety_any");

    public string DeliveryTitle => HasDeliveryOrDeliveryIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("delivery_section_title"), DailyReport.Deliveries.Safe().Count())
        : Localize("delivery_any");

    public string VisitorsTitle => HasVisitorsOrVisitorsIsNone || !DailyReport.CanEditSectionData
        ? string.Format(Localize("visitors_section_title"), DailyReport.Visitors.Safe().Count())
        : Localize("visitors_any");

    /// <summary>
    /// Starts expanded. The setter raises the change even when the value is the same, so a repeated
    /// expand or collapse request still reaches the view.
    /// </summary>
    private bool _shouldExpandAll = true;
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
    /// Returns null when no report or reporter is set, or when _projectUsers.None() holds.
    /// Otherwise it matches the reporter's user id among project users, passing that id to
    /// FirstOrFormerUser for the case where no current user matches, and converts the result to the
    /// report user type.
    /// </summary>
    public LannoDor.Client.Entities.DailyReport.User Reporter
    {
        get
        {
            if (_dailyReport?.Reporter == null || _projectUsers.None())
            {
                return null;
            }

            return _projectUsers.FirstOrFormerUser(u => u.UserId == _dailyReport.Reporter.UserId, _dailyReport.Reporter.UserId).ToDailyReportUser();
        }
    }

    /// <summary>
    /// Same resolution as Reporter, applied to the report's reviewer id.
    /// </summary>
    public LannoDor.Client.Entities.DailyReport.User Reviewer
    {
        get
        {
            if (_dailyReport?.Reviewer == null || _projectUsers.None())
            {
                return null;
            }

            return _projectUsers.FirstOrFormerUser(u => u.UserId == _dailyReport.Reviewer.UserId, _dailyReport.Reviewer.UserId).ToDailyReportUser();
        }
    }

    #region Commands

    /// <summary>
    /// All commands are assigned in InitCommands. Their CanExecute lambdas read DailyReport at
    /// query time, so RaiseReportStatusPropertiesChanged and the toggle methods must call
    /// RaiseCanExecuteChanged after state changes.
    /// </summary>
    public ICommand DeleteCommand { get; private set; }
    public ICommand SubmitCommand { get; private set; }
    public ICommand EditReportDetailsCommand { get; private set; }
    public ICommand CommitCommand { get; private set; }
    public ICommand ApproveCommand { get; private set; }
    public ICommand RejectCommand { get; private set; }
    public ICommand ShowMenuCommand { get; private set; }
    public ICommand ShowAddMenuCommand { get; private set; }

    public ICommand ShowStatusInfoCommand { get; private set; }
    public ICommand ToggleNoResourcesCommand { get; private set; }
    public ICommand ToggleNoEventsCommand { get; private set; }

    public ICommand AddWorkforceCommand { get; private set; }
    public ICommand DeleteWorkforceCommand { get; private set; }
    public ICommand NavigateToWorkforceCommand { get; private set; }
    public ICommand ShowWorkforceNotesCommand { get; private set; }
    public ICommand ToggleNoWorkforceCommand { get; private set; }

    public ICommand AddEquipmentCommand { get; private set; }
    public ICommand DeleteEquipmentCommand { get; private set; }
    public ICommand NavigateToEquipmentCommand { get; private set; }
    public ICommand ShowEquipmentNotesCommand { get; private set; }
    public ICommand ToggleNoEquipmentCommand { get; private set; }

    public ICommand AddPhotoCommand { get; private set; }
    public ICommand ToggleNoPhotosCommand { get; private set; }
    public ICommand LinkDocumentsCommand { get; private set; }
    public ICommand ToggleNoDocumentsCommand { get; private set; }

    public ICommand ToggleNoRelatedItemsCommand { get; private set; }

    public ICommand AddObservationCommand { get; private set; }
    public ICommand DeleteObservationCommand { get; private set; }
    public ICommand ToggleNoObservationsCommand { get; private set; }
    public ICommand NavigateToObservationCommand { get; private set; }

    public ICommand AddHealthSafetyCommand { get; private set; }
    public ICommand DeleteHealthSafetyCommand { get; private set; }
    public ICommand ToggleNoHealthSafetyCommand { get; private set; }
    public ICommand NavigateToHealthSafetyCommand { get; private set; }
    public ICommand ShowHealthSafetyNotesCommand { get; private set; }

    public ICommand AddDeliveryCommand { get; private set; }
    public ICommand DeleteDeliveryCommand { get; private set; }
    public ICommand ToggleNoDeliveryCommand { get; private set; }
    public ICommand NavigateToDeliveryCommand { get; private set; }
    public ICommand ShowDeliveryNotesCommand { get; private set; }

    public ICommand AddVisitorCommand { get; private set; }
    public ICommand DeleteVisitorCommand { get; private set; }
    public ICommand NavigateToVisitorCommand { get; private set; }
    public ICommand ShowVisitorNotesCommand { get; private set; }
    public ICommand ToggleNoVisitorCommand { get; private set; }

    public ICommand ScrollToCommentsCommand { get; private set; }
    public ICommand ShareLinkCommand { get; private set; }
    public ICommand ExportPDFCommand { get; private set; }
    public ICommand ExportXLSCommand { get; private set; }
    public ICommand ExpandCollapseAllCommand { get; private set; }
    public ICommand ShowJumpToMenuCommand { get; private set; }
    public ICommand JumpToCommand { get; private set; }

    public ICommand AddPhotoFromCameraCommand { get; private set; }
    public ICommand AddPhotoFromGalleryCommand { get; private set; }
    public ICommand AddPhotoFromFilesCommand { get; private set; }

    public ICommand NavigateToPhotoViewCommand { get; private set; }
    public ICommand NavigateToDocumentViewCommand { get; private set; }
    /// <summary>
    /// Kept private because only TakeNewPhoto runs it, to open a freshly taken photo full screen
    /// with annotation enabled.
    /// </summary>
    private ICommand DisplayFullScreenAndAnnotate { get; set; }

    public ICommand AddPhotoFromLinkCommand { get; private set; }

    public ICommand RefreshWeatherCommand { get; private set; }

    /// <summary>
    /// These keep the view passed as sender the last time the add menu or the report menu was
    /// opened.
    /// </summary>
    public object AddMenuButton { get; private set; }
    public object DailyReportMenuButton { get; private set; }

    #endregion

    #endregion

    #region Initialization

    /// <summary>
    /// Holds the handle returned by the last OpenWith call. Assigning a new one disposes the
    /// previous one. The holder is added to Subscriptions, so closing the screen disposes any
    /// outstanding handle.
    /// </summary>
    private readonly SerialDisposable _openWithDisposable = new();
    /// <summary>
    /// Only records the id. Loading waits for Initialize, which needs this id to find the report.
    /// </summary>
    public override void Prepare(Guid id)
    {
        base.Prepare(id);
        _dailyReportId = id;
    }

    /// <summary>
    /// The order matters. DailyReport must exist before the project lookup, which uses its
    /// ProjectId. Project must be loaded before InitializeDailyReport, because GetWeatherStatus
    /// reads Project.Settings. Groups are built before the report-level loads so they receive the
    /// current DailyReport and Subscriptions.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();
        DailyReport = _contextManager.DailyReports.Get(_dailyReportId);
        Project = await _projectService.GetSimpleProject(DailyReport.ProjectId);
        SetupSubscriptions();
        await InitSections();
        await InitializeDailyReport();
    }

    /// <summary>
    /// Runs on first load and after every store reload. It subscribes to the current instance's
    /// collections, then runs the four loaders concurrently, each wrapped with Safe(), and awaits
    /// them together.
    /// </summary>
    private async Task InitializeDailyReport()
    {
        SetupDailyReportSubscriptions();
        await Task.WhenAll(
            InitWeather().Safe(),
            InitWorkforces().Safe(),
            InitEquipment().Safe(),
            InitializeRelatedItems().Safe()
        );
    }

    /// <summary>
    /// These are screen-level subscriptions made once per Initialize, unlike the per-instance ones
    /// in SetupDailyReportSubscriptions. Every token goes into Subscriptions so it is released with
    /// the view model.
    /// </summary>
    private void SetupSubscriptions()
    {
        IDisposable sub;

        // Any store emission for this report id replaces the shown instance through
        // ReloadDailyReport. Emissions for other reports are filtered out.
        _contextManager.DailyReports
            .Observe()
            .Where(vm => vm.Id == _dailyReportId)
            .Subscribe(vm => ReloadDailyReport(vm).FireAndForget())
            .DisposeWith(Subscriptions);

        // A refresh message can name one section. Workforce and equipment only re-raise their hour
        // totals, and anything else triggers a full refresh.
        sub = _messenger.Subscribe<RefreshReportMessage>((msg) => Refresh(msg.Section).FireAndForget());
        Subscriptions.Add(sub);

        // Photos inserted elsewhere, such as after annotation, reach the report here. InsertPhoto
        // ignores photo types other than the report photo view model.
        sub = _messenger.Subscribe<InsertPhotoMessage>((msg) => InsertPhoto(msg.Photo));
        Subscriptions.Add(sub);

        sub = _messenger.Subscribe<UpdatePhotoMessage>((msg) => UpdatePhoto(msg.Photo).FireAndForget());
        Subscriptions.Add(sub);

        // Dereferences DailyReport at message time, so it always targets the instance currently
        // shown.
        sub = _messenger.Subscribe<RefreshPhotoMessage>((msg) => DailyReport.RefreshPhoto(msg.PhotoId, msg.ImageCachePath));
        Subscriptions.Add(sub);

        sub = _messenger.Subscribe<PhotoMenuActionMessage>(HandlePhotoMenuAction);
        Subscriptions.Add(sub);

        sub = _messenger.Subscribe<LinkedDocumentActionMessage>((msg) => HandleDocumentAction(msg).FireAndForget());
        Subscriptions.Add(sub);

        _openWithDisposable.DisposeWith(Subscriptions);
    }

    /// <summary>
    /// FromEventPattern attaches to the collection objects of the instance current at subscribe
    /// time. That is why InitializeDailyReport calls this again after a reload replaces
    /// DailyReport.
    /// </summary>
    private void SetupDailyReportSubscriptions()
    {
        // Workforce Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.Workforces.CollectionChanged += h,
                h => DailyReport.Workforces.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasWorkForceOrWorkforceIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(WorkforceTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Equipment Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.Equipment.CollectionChanged += h,
                h => DailyReport.Equipment.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasEquipmentOrEquipmentIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(EquipmentTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Photos Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.Photos.CollectionChanged += h,
                h => DailyReport.Photos.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasPhotosOrPhotosIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(PhotosTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Documents Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.Documents.CollectionChanged += h,
                h => DailyReport.Documents.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasDocumentsOrDocumentsIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(DocumentsTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Observations Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.Observations.CollectionChanged += h,
                h => DailyReport.Observations.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasObservationsOrObservationsIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(ObservationsTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Health and Safety Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.HealthSafety.CollectionChanged += h,
                h => DailyReport.HealthSafety.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasHealthSafetyOrHealthSafetyIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(HealthSafetyTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Delivery Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.Deliveries.CollectionChanged += h,
                h => DailyReport.Deliveries.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasDeliveryOrDeliveryIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(DeliveryTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Visitors Subscriptions
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => DailyReport.Visitors.CollectionChanged += h,
                h => DailyReport.Visitors.CollectionChanged -= h)
            .Subscribe(_ =>
            {
                RaisePropertyChanged(nameof(HasVisitorsOrVisitorsIsNone)).FireAndForget();
                RaisePropertyChanged(nameof(VisitorsTitle)).FireAndForget();
            })
            .DisposeWith(Subscriptions);

        // Daily Report Update on Changes
        DailyReport.ObservePropertyChanged()
            .Where(name =>
                name == "WorkforceComment" ||
                name == "EquipmentComment" ||
                name == "WeatherComment" ||
                name == "PhotosComment" ||
                name == "DocumentsComment" ||
                name == "ObservationsComment" ||
                name == "HealthSafetyComment" ||
                name == "DeliveryComment" ||
                name == "VisitorsComment")
            .Subscribe(_ => Save().FireAndForget())
            .DisposeWith(Subscriptions);
    }

    /// <summary>
    /// Most editing commands share DailyReport.CanEditSectionData as their guard. The more specific
    /// CanAdd* and status flags gate adding, committing, submitting and reviewing.
    /// </summary>
    protected override void InitCommands()
    {
        base.InitCommands();

        SubmitCommand = CommandFactory
            .CreateAsyncCommand(SubmitReport, () => CanSubmit);
        EditReportDetailsCommand = CommandFactory
            .CreateCommand(EditReportDetails, () => DailyReport.CanEditReportDetails);

        CommitCommand = CommandFactory
            .CreateAsyncCommand(CommitReport, () => CanCommit);
        ApproveCommand = CommandFactory
            .CreateAsyncCommand(ApproveReport, () => CanReview);
        RejectCommand = CommandFactory
            .CreateAsyncCommand(RejectReport, () => CanReview);
        DeleteCommand = CommandFactory
            .CreateAsyncCommand(Delete, () => DailyReport.CanDelete);

        ShowMenuCommand = CommandFactory.CreateCommand<object>(ShowDailyReportMenu);
        ShowAddMenuCommand = CommandFactory.CreateCommand<object>(ShowDailyReportAddMenu, _ => CanAddToReport);
        ShowStatusInfoCommand = CommandFactory.CreateCommand<object>(ShowStatusInfo);

        ToggleNoResourcesCommand = CommandFactory.CreateAsyncCommand(ToggleNoResources, () => DailyReport.CanEditSectionData);
        ToggleNoEventsCommand = CommandFactory.CreateAsyncCommand(ToggleNoEvents, () => DailyReport.CanEditSectionData);

        AddWorkforceCommand = CommandFactory.CreateAsyncCommand(AddWorkforce, () => CanAddWorkforce);
        // The item parameter is ignored by these guards. Delete and navigate depend only on
        // section edit rights.
        DeleteWorkforceCommand = CommandFactory.CreateAsyncCommand<WorkforceViewModel>(DeleteWorkforce,  _ => DailyReport.CanEditSectionData);
        NavigateToWorkforceCommand = CommandFactory.CreateCommand<WorkforceViewModel>(ShowAdditionView, _ => DailyReport.CanEditSectionData);
        // Notes commands have no guard, so notes stay readable on locked reports.
        ShowWorkforceNotesCommand = CommandFactory.CreateCommand<NotesCommandParams>(ShowNotes);
        ToggleNoWorkforceCommand = CommandFactory.CreateAsyncCommand(ToggleWorkforceIsNone, () => DailyReport.CanEditSectionData);

        AddEquipmentCommand = CommandFactory.CreateAsyncCommand(AddEquipment, () => CanAddEquipment);
        DeleteEquipmentCommand = CommandFactory.CreateAsyncCommand<EquipmentViewModel>(DeleteEquipment, _ => DailyReport.CanEditSectionData);
        NavigateToEquipmentCommand = CommandFactory.CreateCommand<EquipmentViewModel>(ShowAdditionView, _ => DailyReport.CanEditSectionData);
        ShowEquipmentNotesCommand = CommandFactory.CreateCommand<NotesCommandParams>(ShowNotes);
        ToggleNoEquipmentCommand = CommandFactory.CreateAsyncCommand(ToggleEquipmentIsNone, () => DailyReport.CanEditSectionData);

        AddPhotoCommand = CommandFactory.CreateCommand<object>(AddPhoto, _ => CanAddPhotos);
        ToggleNoRelatedItemsCommand = CommandFactory.CreateAsyncCommand(ToggleNoRelatedItems, () => DailyReport.CanEditSectionData);
        ToggleNoPhotosCommand = CommandFactory.CreateAsyncCommand(TogglePhotosIsNone, () => DailyReport.CanEditSectionData);
        // Opening a photo or document has no guard, which keeps viewing possible when the report
        // is read-only.
        NavigateToPhotoViewCommand = CommandFactory.CreateCommand<DailyReportPhotoViewModel>((vm) => NavigateToPhotoDetail(vm));
        LinkDocumentsCommand = CommandFactory.CreateAsyncCommand(LinkDocuments, () => CanLinkDocuments);
        ToggleNoDocumentsCommand = CommandFactory.CreateAsyncCommand(ToggleDocumentsIsNone, () => DailyReport.CanEditSectionData);

        NavigateToDocumentViewCommand = CommandFactory.CreateAsyncCommand<DailyReportDocumentViewModel>(NavigateToDocumentDetail);

        AddObservationCommand = CommandFactory.CreateAsyncCommand(AddObservation, () => CanAddObservations);
        DeleteObservationCommand = CommandFactory.CreateAsyncCommand<ObservationViewModel>(DeleteObservation, _ => DailyReport.CanEditSectionData);
        ToggleNoObservationsCommand = CommandFactory.CreateAsyncCommand(ToggleObservationsIsNone, () => DailyReport.CanEditSectionData);
        NavigateToObservationCommand = CommandFactory.CreateCommand<ObservationViewModel>(ShowAdditionView, _ => DailyReport.CanEditSectionData);

        AddHealthSafetyCommand = CommandFactory.CreateAsyncCommand(AddHealthSafety, () => CanAddHealthSafety);
        DeleteHealthSafetyCommand = CommandFactory.CreateAsyncCommand<HealthSafetyViewModel>(DeleteHealthSafety, _ => DailyReport.CanEditSectionData);
        ToggleNoHealthSafetyCommand = CommandFactory.CreateAsyncCommand(ToggleHealthSafetyIsNone, () => DailyReport.CanEditSectionData);
        NavigateToHealthSafetyCommand = CommandFactory.CreateCommand<HealthSafetyViewModel>(ShowAdditionView, _ => DailyReport.CanEditSectionData);
        ShowHealthSafetyNotesCommand = CommandFactory.CreateCommand<NotesCommandParams>(ShowNotes);

        AddDeliveryCommand = CommandFactory.CreateAsyncCommand(AddDelivery, () => CanAddDelivery);
        DeleteDeliveryCommand = CommandFactory.CreateAsyncCommand<DeliveryViewModel>(DeleteDelivery, _ => DailyReport.CanEditSectionData);
        ToggleNoDeliveryCommand = CommandFactory.CreateAsyncCommand(ToggleDeliveryIsNone, () => DailyReport.CanEditSectionData);
        NavigateToDeliveryCommand = CommandFactory.CreateCommand<DeliveryViewModel>(ShowAdditionView, _ => DailyReport.CanEditSectionData);
        ShowDeliveryNotesCommand = CommandFactory.CreateCommand<NotesCommandParams>(ShowNotes);
    
        AddVisitorCommand = CommandFactory.CreateAsyncCommand(AddVisitor, () => CanAddVisitor);
        DeleteVisitorCommand = CommandFactory.CreateAsyncCommand<VisitorViewModel>(DeleteVisitor, _ => DailyReport.CanEditSectionData);
        NavigateToVisitorCommand = CommandFactory.CreateCommand<VisitorViewModel>(ShowAdditionView, _ => DailyReport.CanEditSectionData);
        ShowVisitorNotesCommand = CommandFactory.CreateCommand<NotesCommandParams>(ShowNotes);
        ToggleNoVisitorCommand = CommandFactory.CreateAsyncCommand(ToggleVisitorsIsNone, () => DailyReport.CanEditSectionData);

        ScrollToCommentsCommand = CommandFactory.CreateAsyncCommand(ScrollToCommentView);

        ShareLinkCommand = CommandFactory.CreateAsyncCommand<object>(ShareReport);
        ExportPDFCommand = CommandFactory.CreateAsyncCommand(ExportPdf);
        ExportXLSCommand = CommandFactory.CreateAsyncCommand(ExportXls);

        // The bound boolean decides the direction. True expands every section and false collapses
        // them, through the ShouldExpandAll setter.
        ExpandCollapseAllCommand = CommandFactory.CreateCommand<bool>(shouldExpand => ShouldExpandAll = shouldExpand);
        ShowJumpToMenuCommand = CommandFactory.CreateCommand<object>(ShowDailyReportJumpToMenu);
        JumpToCommand = CommandFactory.CreateAsyncCommand<DailyReportSection>(JumpToSection);

        AddPhotoFromCameraCommand = CommandFactory.CreateAsyncCommand(TakeNewPhoto);
        AddPhotoFromGalleryCommand = CommandFactory.CreateAsyncCommand(AddPhotoFromGallery);
        AddPhotoFromFilesCommand = CommandFactory.CreateAsyncCommand(AddPhotoFromFiles);

        // Calls NavigateToPhotoDetail with canAnnotate set to true. The public photo command
        // leaves it false.
        DisplayFullScreenAndAnnotate = CommandFactory.CreateCommand<DailyReportPhotoViewModel>(photoViewModel => NavigateToPhotoDetail(photoViewModel, true)); ;

        RefreshWeatherCommand = CommandFactory.CreateAsyncCommand(RefreshWeather);
    }

    #endregion

    #region Overrides

    /// <summary>
    /// When the view comes back from a child screen, such as the addition editor or a preview,
    /// totals and the photo and document collections may have changed. They are re-raised on later
    /// appearances only, since the first appearance follows a full initialize.
    /// </summary>
    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        if (!isFirstTime)
        {
            DailyReport.RaisePropertyChanged(nameof(DailyReport.WorkforceTotalHours)).FireAndForget();
            DailyReport.RaisePropertyChanged(nameof(DailyReport.EquipmentTotalHours)).FireAndForget();
            DailyReport.RaisePropertyChanged(nameof(DailyReport.Photos)).FireAndForget();
            DailyReport.RaisePropertyChanged(nameof(DailyReport.Documents)).FireAndForget();
        }
    }

    #endregion

    #region LoadData

    /// <summary>
    /// Assigning DailyReport triggers the status refresh through its setter. InitializeDailyReport
    /// then re-subscribes and reloads lookups for the new instance, and RefreshAll re-raises
    /// everything else.
    /// </summary>
    private async Task ReloadDailyReport(DailyReportViewModel vm)
    {
        DailyReport = vm;
        await InitializeDailyReport();
        await RefreshAll();
    }

    /// <summary>
    /// With the default None, and for any section other than Workforce and Equipment, it falls
    /// through to a full refresh. The two resource sections only need their total-hours figures
    /// recomputed.
    /// </summary>
    private async Task Refresh(DailyReportSection section = DailyReportSection.None)
    {
        switch (section)
        {
            case DailyReportSection.Workforce:
                await DailyReport.RaisePropertyChanged(nameof(DailyReport.WorkforceTotalHours));
                break;
            case DailyReportSection.Equipment:
                await DailyReport.RaisePropertyChanged(nameof(DailyReport.EquipmentTotalHours));
                break;
            default:
                await RefreshAll();
                break;
        }
    }

    /// <summary>
    /// Raises all of the report's properties, then this view model's status-dependent properties
    /// and commands, then the title.
    /// </summary>
    private async Task RefreshAll()
    {
        await DailyReport.RaiseAllPropertiesChanged();
        await RaiseReportStatusPropertiesChanged();
        await RaisePropertyChanged(nameof(Title));
    }

    #endregion

    #region Sections

    /// <summary>
    /// The service returns the enabled sections as one flags value. Groups are created in a fixed
    /// order: weather, resources, events, related items, observations, comments. Factories for
    /// disabled groups return null, and AddNotNull skips those.
    /// </summary>
    private async Task InitSections()
    {
        var sections = await _dailyReportService.GetAvailableSections(DailyReport.ProjectId);
        var groups = new List<GroupViewModel>();

        groups.AddNotNull(CreateWeatherGroup(sections));
        groups.AddNotNull(CreateResourcesGroup(sections));
        groups.AddNotNull(CreateEventsGroup(sections));
        groups.AddNotNull(CreateRelatedItemsGroup(sections));
        groups.AddNotNull(CreateObservationsGroup(sections));
        groups.AddNotNull(CreateCommentsGroup(sections));

        Groups = groups.ToArray();
    }

    private GroupViewModel CreateWeatherGroup(DailyReportSection sections)
    {
        // Weather and comments are single-section groups with an icon and no "none" toggle.
        if (!sections.HasFlag(DailyReportSection.Weather))
        {
            return null;
        }

        return new GroupViewModel(DailyReportGroup.Weather)
        {
            HasIcon = true,
            IsNoneVisible = false,
            Sections = DailyReportSection.Weather
        };
    }

    private GroupViewModel CreateResourcesGroup(DailyReportSection sections)
    {
        // The resources group exists if any of its sections is enabled. For example, a project
        // enabling only equipment still gets the group. The full enabled set is passed in so the
        // group can show just the sections it owns.
        if (ResourcesGroupViewModel.AllSections.IntersectFlags(sections) == DailyReportSection.None)
        {
            return null;
        }

        return new ResourcesGroupViewModel(DailyReport, Subscriptions, sections)
        {
            ToggleIsNoneCommand = ToggleNoResourcesCommand
        };
    }

    private GroupViewModel CreateRelatedItemsGroup(DailyReportSection sections)
    {
        // Created when photos, documents, or both are enabled. Its Sections value always combines
        // both flags.
        if (!sections.HasFlag(DailyReportSection.Photos) && !sections.HasFlag(DailyReportSection.Documents))
        {
            return null;
        }

        var sectionsFlag = DailyReportSection.Documents | DailyReportSection.Photos;
        return new RelatedItemsGroupViewModel(DailyReport, Subscriptions)
        {
            ToggleIsNoneCommand = ToggleNoRelatedItemsCommand,
            Sections = sectionsFlag
        };
    }

    private GroupViewModel CreateObservationsGroup(DailyReportSection sections)
    {
        if (!sections.HasFlag(DailyReportSection.Observations))
        {
            return null;
        }

        return new ObservationsGroupViewModel(DailyReport, Subscriptions)
        {
            ToggleIsNoneCommand = ToggleNoObservationsCommand,
            Sections = DailyReportSection.Observations
        };
    }

    /// <summary>
    /// Same any-overlap rule as resources, applied to the event sections.
    /// </summary>
    private GroupViewModel CreateEventsGroup(DailyReportSection sections)
    {
        if (EventsGroupViewModel.AllSections.IntersectFlags(sections) == DailyReportSection.None)
        {
            return null;
        }

        return new EventsGroupViewModel(DailyReport, Subscriptions, sections)
        {
            ToggleIsNoneCommand = ToggleNoEventsCommand
        };
    }

    private GroupViewModel CreateCommentsGroup(DailyReportSection sections)
    {
        if (!sections.HasFlag(DailyReportSection.Comments))
        {
            return null;
        }

        return new GroupViewModel(DailyReportGroup.Comments)
        {
            HasIcon = true,
            IsNoneVisible = false,
            Sections = DailyReportSection.Comments
        };
    }

    /// <summary>
    /// Skipped when the report has no workforce. Otherwise it loads the project's workforce and
    /// activity catalogs and links each entry to its matches by id. A missing match leaves null,
    /// and an entry without an activity id gets no activity.
    /// </summary>
    private async Task InitWorkforces()
    {
        if (!DailyReport.HasWorkforce)
        {
            return;
        }

        var projectId = DailyReport.ProjectId;
        var projectWorkforces = await _dailyReportService.GetProjectWorkforces(projectId);
        var projectActivities = await _dailyReportService.GetProjectActivities(projectId);

        foreach (var workforce in DailyReport.Workforces)
        {
            workforce.ProjectWorkforce = projectWorkforces.FirstOrDefault(pw => pw.Id == workforce.ProjecWorkforceId);
            workforce.ProjectActivity = workforce.ProjectActivityId.HasValue
                ? projectActivities.FirstOrDefault(pa => pa.Id == workforce.ProjectActivityId.Value)
                : null;
        }
    }

    /// <summary>
    /// Mirrors InitWorkforces for equipment entries, using the project equipment catalog and the
    /// shared activity catalog.
    /// </summary>
    private async Task InitEquipment()
    {
        if (!DailyReport.HasEquipment)
        {
            return;
        }

        var projectId = DailyReport.ProjectId;
        var projectEquipments = await _dailyReportService.GetProjectEquipment(projectId);
        var projectActivities = await _dailyReportService.GetProjectActivities(projectId);

        foreach (var equipment in DailyReport.Equipment)
        {
            equipment.ProjectEquipment = projectEquipments.FirstOrDefault(pw => pw.Id == equipment.ProjecEquipmentId);
            equipment.ProjectActivity = equipment.ProjectActivityId.HasValue
                ? projectActivities.FirstOrDefault(pa => pa.Id == equipment.ProjectActivityId.Value)
                : null;
        }
    }

    #endregion

    #region RelatedItems

    /// <summary>
    /// Storage info and users are kept in fields because later photo and document insertions need
    /// them. Photos initialize synchronously before documents are fetched.
    /// </summary>
    private async Task InitializeRelatedItems()
    {
        var projectId = DailyReport.ProjectId;

        _storageInfo = await _projectService.GetStorageInfo(projectId);
        _projectUsers = (await _projectService.GetUsers(projectId, false, false, skipGetFromBackend: false)).ToArray();

        DailyReport.InitializePhotos(_storageInfo, _projectUsers);
        await InitializeDocuments(_storageInfo, _projectUsers);
    }

    /// <summary>
    /// Loads the report's linked documents by id. It also reads the workflow-pins feature flag,
    /// with false given to SafeOrDefault as the fallback, before handing everything to the report
    /// view model.
    /// </summary>
    private async Task InitializeDocuments(StorageInfo storageInfo, LannoDor.Database.Entities.User[] usersInProject)
    {
        var linkedDocuments = await _documentService.GetDocuments(DailyReport.DocumentIds);
        var isWorkflowPinsEnabled = await _featureService
            .IsFeatureEnabled(FeatureFlags.WorkflowPins)
            .SafeOrDefault(false);

        DailyReport.InitializeDocuments(storageInfo, usersInProject, linkedDocuments, isWorkflowPinsEnabled);
    }

    #endregion

    #region Menus

    /// <summary>
    /// The sender is kept so the menu button view stays available after the popover opens.
    /// </summary>
    private void ShowDailyReportMenu(object sender)
    {
        DailyReportMenuButton = sender;
        ShowPopoverViewModel<DailyReportDetailMenuViewModel>(sender);
    }

    private void ShowDailyReportAddMenu(object sender)
    {
        AddMenuButton = sender;
        ShowPopoverViewModel<DailyReportAddMenuViewModel>(sender);
    }

    private void ShowDailyReportJumpToMenu(object sender) => ShowPopoverViewModel<DailyReportJumpToMenuViewModel>(sender);

    /// <summary>
    /// Reporter and Reviewer are serialized into the popover parameters, so the popover receives
    /// their values as resolved at the moment it opens.
    /// </summary>
    private void ShowStatusInfo(object sender) => ShowPopoverViewModel<DailyReportStatusInfoViewModel>(
            sender,
            new { id = _dailyReportId, Reporter = ObjectExtensions.Serialize(Reporter), Reviewer = ObjectExtensions.Serialize(Reviewer) });

    #endregion

    #region Report Operations

    /// <summary>
    /// The link has the form base/organization/project/dailyReport/edit/report-id, built from the
    /// web app base URL.
    /// </summary>
    private async Task ShareReport(object originatingView)
    {
        var baseUrl = await _resourceService.GetWebAppBaseUrl();
        var url = $"{baseUrl}/{Project.OrganizationId}/{Project.Id}/dailyReport/edit/{DailyReport.Id}";
        await ShareHelper.ShareLink(originatingView, url);
    }

    /// <summary>
    /// The service returns only success or failure. Both outcomes are reported in a system alert
    /// under the PDF export title.
    /// </summary>
    private async Task ExportPdf()
    {
        var response = await _dailyReportService.GeneratePdfExport(DailyReport.ProjectId, DailyReport.Id);
        if (response)
        {
            await AsyncAlert.ShowSystem(Localize(nameof(LannoDor.Core.Strings.daily_report_export_pdf_title)), Localize(nameof(LannoDor.Core.Strings.daily_report_export_details_message)), Localize(nameof(LannoDor.Core.Strings.ok)));
        }
        else
        {
            await AsyncAlert.ShowSystem(Localize(nameof(LannoDor.Core.Strings.daily_report_export_pdf_title)), Localize(nameof(LannoDor.Core.Strings.error_generating_pdf)), Localize(nameof(LannoDor.Core.Strings.ok)));
        }
    }

    /// <summary>
    /// Same flow as ExportPdf, using the spreadsheet export and its messages.
    /// </summary>
    private async Task ExportXls()
    {
        var response = await _dailyReportService.GenerateXlsExport(DailyReport.ProjectId, DailyReport.Id);
        if (response)
        {
            await AsyncAlert.ShowSystem(Localize(nameof(LannoDor.Core.Strings.daily_report_export_xls_title)), Localize(nameof(LannoDor.Core.Strings.daily_report_export_details_message)), Localize(nameof(LannoDor.Core.Strings.ok)));
        }
        else
        {
            await AsyncAlert.ShowSystem(Localize(nameof(LannoDor.Core.Strings.daily_report_export_xls_title)), Localize(nameof(LannoDor.Core.Strings.error_generating_xls)), Localize(nameof(LannoDor.Core.Strings.ok)));
        }
    }

    #endregion

    #region Table of Content Operations

    /// <summary>
    /// Converts the whole report view model to its entity and updates it. Every toggle and comment
    /// edit persists the full report this way, not just the changed field.
    /// </summary>
    private Task Save() => _dailyReportService.Update(DailyReport.ToDailyReport());

    /// <summary>
    /// Nothing is deleted unless the confirmation alert returns true. After a successful delete the
    /// screen closes itself.
    /// </summary>
    private async Task Delete()
    {
        var result = await AsyncAlert.ShowSystem(TextProvider.GetText(nameof(LannoDor.Core.Strings.daily_report_delete_title)), TextProvider.GetText(nameof(LannoDor.Core.Strings.daily_report_delete_message)), TextProvider.GetText(nameof(LannoDor.Core.Strings.delete)), TextProvider.GetText(nameof(LannoDor.Core.Strings.cancel)));

        if (!result)
        {
            return;
        }

        await _dailyReportService.Delete(DailyReport.ToDailyReport());
        Close(null);
    }

    #endregion

    #region Groups Operations

    /// <summary>
    /// If the section is marked none, the toggle clears that flag and saves, since the current
    /// value is true. Open modals are then closed before the addition editor opens on the workforce
    /// section. The other Add* methods follow this pattern for their own sections.
    /// </summary>
    private async Task AddWorkforce()
    {
        if (DailyReport.WorkforceIsNone)
        {
            await ToggleWorkforceIsNone();
        }
        await CloseAllModal();
        ShowAdditionView(DailyReportGroup.Resources, DailyReportSection.Workforce);
    }

    private async Task AddEquipment()
    {
        if (DailyReport.EquipmentIsNone)
        {
            await ToggleEquipmentIsNone();
        }
        await CloseAllModal();
        ShowAdditionView(DailyReportGroup.Resources, DailyReportSection.Equipment);
    }

    /// <summary>
    /// Unlike the other add methods, the none-toggle and CloseAllModal are not awaited here. The
    /// photo source popover opens immediately, anchored on the sender.
    /// </summary>
    private void AddPhoto(object sender)
    {
        if (DailyReport.PhotosIsNone)
        {
            TogglePhotosIsNone().FireAndForget();
        }
        CloseAllModal();
        ShowPopoverViewModel<AddPhotoMenuViewModel>(sender);
    }

    /// <summary>
    /// Clears the documents none flag first, then opens the document picker for the current
    /// project. Returning with no selection ends here.
    /// </summary>
    private async Task LinkDocuments()
    {
        if (DailyReport.DocumentsIsNone)
        {
            await ToggleDocumentsIsNone();
        }

        var selectedDocuments = await ShowViewModelWithResult<LinkDocumentsRootViewModel, LinkDocumentsBaseViewModel.Params, IList<DocumentItemViewModel>>(
            new LinkDocumentsBaseViewModel.Params()
            {
                ProjectId = _project.Id
            });

        if (selectedDocuments.None())
        {
            return;
        }

        // Only documents not yet linked are sent, compared by document id. For example, with A and
        // B linked and A, B, C selected, only C is linked. Entries whose Document is null never
        // block a selection.
        var linkedDocuments = await _dailyReportService.LinkDocuments(_dailyReport.Id, selectedDocuments.Where(sd => DailyReport.Documents.None() || DailyReport.Documents.All(d => d.Document == null || (d.Document != null && d.Document.Id != sd.Document.Id))).Safe().Select(d => d.Document).ToArray());
        // The returned entries are inserted into the report view model. This needs _storageInfo
        // and _projectUsers from InitializeRelatedItems, plus a fresh read of the workflow-pins
        // flag.
        if (!linkedDocuments.None())
        {
            var isWorkflowPinsEnabled = await _featureService
                .IsFeatureEnabled(FeatureFlags.WorkflowPins)
                .SafeOrDefault(false);
            DailyReport.InsertDocuments(_storageInfo, _projectUsers, linkedDocuments, isWorkflowPinsEnabled);
        }
    }

    private async Task AddObservation()
    {
        if (DailyReport.ObservationsIsNone)
        {
            await ToggleObservationsIsNone();
        }
        await CloseAllModal();
        ShowAdditionView(DailyReportGroup.Observations, DailyReportSection.Observations);
    }

    private async Task AddHealthSafety()
    {
        if (DailyReport.HealthSafetyIsNone)
        {
            await ToggleHealthSafetyIsNone();
        }
        await CloseAllModal();
        ShowAdditionView(DailyReportGroup.Events, DailyReportSection.Events_HealthSafety);
    }

    private async Task AddVisitor()
    {
        if (DailyReport.VisitorsIsNone)
        {
            await ToggleVisitorsIsNone();
        }

        await CloseAllModal();
        ShowAdditionView(DailyReportGroup.Events, DailyReportSection.Events_Visitors);
    }

    private async Task AddDelivery()
    {
        if (DailyReport.DeliveryIsNone)
        {
            await ToggleDeliveryIsNone();
        }

        await CloseAllModal();
        ShowAdditionView(DailyReportGroup.Events, DailyReportSection.Events_Delivery);
    }

    private async Task ScrollToCommentView()
    {
        await CloseAllModal();
        // The true flag is passed only from the comments shortcut. Jump-to-section publishes the
        // same message without it.
        _messenger.Publish(new DailyReportScrollToMessage(this, DailyReportSection.Comments, true));
    }

    private void ShowAdditionView(WorkforceViewModel selectedItem) => ShowAdditionView(DailyReportGroup.Resources, DailyReportSection.Workforce, selectedItem.Id);

    private void ShowAdditionView(EquipmentViewModel selectedItem) => ShowAdditionView(DailyReportGroup.Resources, DailyReportSection.Equipment, selectedItem.Id);
    
    private void ShowAdditionView(ObservationViewModel selectedItem) => ShowAdditionView(DailyReportGroup.Observations, DailyReportSection.Observations, selectedItem.Id);
    
    private void ShowAdditionView(HealthSafetyViewModel selectedItem) => ShowAdditionView(DailyReportGroup.Events, DailyReportSection.Events_HealthSafety, selectedItem.Id);

    private void ShowAdditionView(VisitorViewModel selectedItem) => ShowAdditionView(DailyReportGroup.Events, DailyReportSection.Events_Visitors, selectedItem.Id);

    private void ShowAdditionView(DeliveryViewModel selectedItem) => ShowAdditionView(DailyReportGroup.Events, DailyReportSection.Events_Delivery, selectedItem.Id);

    /// <summary>
    /// One entry point for the addition editor. InitialSelectedItemId is set only when an existing
    /// item was tapped, so "add" opens with no selection.
    /// </summary>
    private void ShowAdditionView(DailyReportGroup group, DailyReportSection section, Guid? selectedId = null)
    {
        var navigationParams = new DailyReportAdditionViewModel.NavigationParams
        {
            Id = DailyReport.Id,
            Group = group,
            Section = section,
        };

        if (selectedId.HasValue)
        {
            navigationParams.InitialSelectedItemId = selectedId.Value;
        }

        ShowViewModel<DailyReportAdditionViewModel, DailyReportAdditionViewModel.NavigationParams>(navigationParams);
    }

    #endregion

    #region Add Item Operations

    /// <summary>
    /// A failed local file delete is only logged. The service delete and the removal from the
    /// collection still run.
    /// </summary>
    private async Task DeletePhoto(DailyReportPhotoViewModel photo)
    {
        if (!_photoManager.DeleteFile(photo.LocalPath))
        {
            Logger.Log(global::LannoDor.Logging.LogLevel.Error, $"Unable to delete photo {photo.Title} with local path {photo.LocalPath}");
        }

        await _dailyReportService.DeletePhoto(photo.ToDailyReportPhoto());
        DailyReport.Photos.Remove(photo);
    }

    /// <summary>
    /// Messages whose linked document is not a report document are ignored, since they belong to
    /// other screens. Each action works on the report document, while open and download use the
    /// underlying Document.
    /// </summary>
    private async Task HandleDocumentAction(LinkedDocumentActionMessage msg)
    {
        if (msg.LinkedDocument is not DailyReportDocumentViewModel linkedDocument)
        {
            return;
        }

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
                // Viewer-supported documents open inside the app. Others are downloaded and handed
                // to the platform's open-with flow.
                var openTask = reportDocument.IsViewerSupported ? OpenDocument(originalDocument) : OpenWith(originalDocument, msg.Sender);
                await openTask;
                break;
            case LinkedDocumentAction.Delete:
                // Deletion is started without awaiting it, so the handler returns before the link
                // is removed.
                DeleteDocument(reportDocument).FireAndForget();
                break;
            case LinkedDocumentAction.MoreInfo:
                await ShowRestrictedAccess(reportDocument);
                break;
            case LinkedDocumentAction.Update:
                    // The report's copy is refreshed first, then the change is persisted through
                    // the service.
                    DailyReport.RefreshDocument(reportDocument);
                    await _dailyReportService.UpdateDocument(linkedDocument.ToDailyReportDocument());
                break;
            case LinkedDocumentAction.Download:
                    await Download(originalDocument);
                break;
            default:
                Logger.Log(global::LannoDor.Logging.LogLevel.Error, $"Unable to perform document more info action. Action not found.");
                break;
        }
    }

    /// <summary>
    /// Builds a navigation model with the document's folder chain, serializes it, closes modals,
    /// and resets the stack to the home screen before opening the folder view.
    /// </summary>
    private async Task OpenDocument(Document originalDocument)
    {
        var folderIds = await _folderService.GetParentFolderStructure(originalDocument);
        var docNavModel = new DocumentNavigationModel()
        {
            ProjectId = originalDocument.ProjectId,
            FolderIds = folderIds,
            DocumentId = originalDocument.Id,
        };
        await CloseAllModal();
        ShowViewModelAndClearTop<FolderViewModel>(typeof(HomeViewModel), new
        {
            ProjectId = originalDocument.ProjectId,
            Serialized = ObjectExtensions.Serialize(docNavModel)
        });
    }

    /// <summary>
    /// An empty path means the download failed, so nothing is opened. The returned handle replaces,
    /// and so disposes, any previous open-with handle.
    /// </summary>
    private async Task OpenWith(Document originalDocument, object originatingView)
    {
        var targetFilename = await DownloadDocumentToTempLocation(originalDocument);
        if (string.IsNullOrEmpty(targetFilename))
            return;
        _openWithDisposable.Disposable = _fileManager.OpenWith(targetFilename, originatingView);
    }

    /// <summary>
    /// Already downloaded documents use their stored path. Otherwise the file goes into a
    /// per-document temp folder named after its original file name. The download is skipped if the
    /// file already exists, so repeat shares reuse it.
    /// </summary>
    private async Task<string> DownloadDocumentToTempLocation(Document document)
    {
        var targetFilename = string.Empty;
        if (document.DownloadStatus == DownloadStatus.Downloaded)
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
    /// DownloadFileTo supplies the target stream for the file the user chose to save. A downloaded
    /// document is copied from its local file, and nothing is written if that file no longer
    /// exists. Other documents are streamed from the service behind a progress indicator, with
    /// failures going through Safe and its message.
    /// </summary>
    private async Task Download(Document originalDocument)
    {
        await _fileManager.DownloadFileTo(originalDocument.OriginalFileName, async target =>
        {
            if (originalDocument.DownloadStatus == DownloadStatus.Downloaded)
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
    /// Viewer-supported documents get a viewer URL, others their parent folder's URL. A missing
    /// organization id becomes the Guid default.
    /// </summary>
    private async Task ShowRestrictedAccess(DailyReportDocumentViewModel reportDocument)
    {
        var shareUrl = (reportDocument.IsViewerSupported ? await _resourceService.GetDocumentViewerWebUrl(
            Project.OrganizationId.GetValueOrDefault(), Project.Id,
            reportDocument.ParentFolderId, reportDocument.ProjectDocumentId) : await _resourceService.GetFolderWebUrl(
            Project.OrganizationId.GetValueOrDefault(), Project.Id,
            reportDocument.ParentFolderId));

        await ShowViewModelAsync<RestrictedAccessViewModel, RestrictedAccessViewModel.Params>(new RestrictedAccessViewModel.Params()
        {
            DocumentShareUrl = shareUrl!
        });
    }

    /// <summary>
    /// Viewer-supported documents are shared as an exported link. Others are shared as the
    /// downloaded file.
    /// </summary>
    private async Task ShareDocument(DailyReportDocumentViewModel document, object originatingView)
    {
        var shareTask = document.IsViewerSupported ? ShareDocumentLink(document.Document, originatingView) : ShareDocumentData(document.Document, originatingView);
        await shareTask;
    }

    /// <summary>
    /// The export includes the currently visible annotation layers and issues and any workflow
    /// pins. A null pin list passes null rather than an empty list.
    /// </summary>
    private async Task ShareDocumentLink(Document document, object originatingView)
    {
        var layers = await _annotationService.GetVisibleLayers();
        var issues = _annotationService.GetVisibleIssues();
        var pins = await _workflowService.GetWorkflowPinsForExport(document.Id);

        var exportPdf = await _exportService.ExportDocument(document.Id, null, layers.Select(l => l.Id).ToList(), issues.Select(i => i.Id).ToList(), null, pins?.Select(p => p.Id).ToList());
        // A share popover needs a non-blank export URL. A null result or blank URL shows the
        // export error alert instead.
        if (exportPdf != null && !string.IsNullOrWhiteSpace(exportPdf.Url))
        {
            await NavigationService.ChangePresentation(new ShowShareMessagePopoverViewModelHint(originatingView, string.Format(Localize("share_mailsubject"), document.Name), string.Format(Localize("share_mailfullsheetbody"), exportPdf.Url), exportPdf.Url, exportPdf.FileName));
        }
        else
        {
            await _asyncAlert.ShowSystem(Localize("share_exportpdferrortitle"), Localize("share_exportpdferrormessage"), Localize("ok"));
        }
    }

    /// <summary>
    /// Shares nothing when the temp download failed and returned an empty path.
    /// </summary>
    private async Task ShareDocumentData(Document document, object originatingView)
    {
        var targetFilename = await DownloadDocumentToTempLocation(document);
        if (string.IsNullOrEmpty(targetFilename))
            return;
        await NavigationService.ChangePresentation(new ShowShareFilePopoverViewModelHint(originatingView, targetFilename, document.OriginalFileName, FileType.Any));
    }

    #endregion

    #region Document Operations

    /// <summary>
    /// Restricted documents show the access info screen instead of the preview. The preview gets
    /// the full document list so the user can page through it, and opens read-only when section
    /// data cannot be edited.
    /// </summary>
    private async Task NavigateToDocumentDetail(DailyReportDocumentViewModel documentViewModel)
    {
        if (documentViewModel.IsRestrictedAccess)
        {
            await ShowRestrictedAccess(documentViewModel);
        }
        else
        {
            await this.ShowViewModelAsync<DocumentPreviewViewModel, DocumentPreviewNavModel>(
            new DocumentPreviewNavModel
            {
                Documents = DailyReport.Documents,
                CurrentDocument = documentViewModel,
                ProjectRole = _project.ProjectRole,
                ProjectTimezone = _project.Timezone,
                IsReadOnly = !DailyReport.CanEditSectionData
            });
        }
    }

    /// <summary>
    /// The service call comes first. If it throws, the local collection keeps the entry. The delete
    /// methods below follow the same order for their item types.
    /// </summary>
    private async Task DeleteDocument(DailyReportDocumentViewModel document)
    {
        await _dailyReportService.DeleteLinkedDocument(document.ToDailyReportDocument());
        DailyReport.Documents.Remove(document);
    }

    private async Task DeleteWorkforce(WorkforceViewModel workforce)
    {
        await _dailyReportService.DeleteWorkforce(workforce.ToDailyReportWorkforce());
        DailyReport.Workforces.Remove(workforce);
    }

    private async Task DeleteEquipment(EquipmentViewModel equipment)
    {
        await _dailyReportService.DeleteEquipment(equipment.ToDailyReportEquipment());
        DailyReport.Equipment.Remove(equipment);
    }

    private async Task DeleteObservation(ObservationViewModel observation)
    {
        await _dailyReportService.DeleteObservation(observation.ToDailyReportObservation());
        DailyReport.Observations.Remove(observation);
    }

    private async Task DeleteHealthSafety(HealthSafetyViewModel healthSafety)
    {
        await _dailyReportService.DeleteHealthSafety(healthSafety.ToDailyReportHealthSafety());
        DailyReport.HealthSafety.Remove(healthSafety);
    }

    private async Task DeleteVisitor(VisitorViewModel visitor)
    {
        await _dailyReportService.DeleteVisitor(visitor.ToDailyReportVisitor());
        DailyReport.Visitors.Remove(visitor);
    }

    private async Task DeleteDelivery(DeliveryViewModel delivery)
    {
        await _dailyReportService.DeleteDelivery(delivery.ToDailyReportDelivery());
        DailyReport.Deliveries.Remove(delivery);
    }

    /// <summary>
    /// Phones show the notes in a text alert. Larger form factors anchor a popover on the
    /// originating view.
    /// </summary>
    private void ShowNotes(NotesCommandParams @params)
    {
        var notes = GetNotes(@params.DailyReportSection, @params.Id);
        if (DeviceInfo.FormFactor == FormFactor.Phone)
        {
            Mvx.IoCProvider.Resolve<IAsyncAlert>().ShowText(notes, () => { });
        }
        else
        {
            ShowPopoverViewModel<NotesViewModel>(@params.OriginatingView, new { text = notes });
        }
    }

    /// <summary>
    /// Returns null when no item with the id exists. Sections without notes, such as photos or
    /// observations, get an empty string.
    /// </summary>
    private string GetNotes(DailyReportSection section, Guid id)
    {
        switch (section)
        {
            case DailyReportSection.Workforce:
                return DailyReport?.Workforces.FirstOrDefault(w => w.Id == id)?.Notes;   
            case DailyReportSection.Equipment:
                return DailyReport?.Equipment.FirstOrDefault(w => w.Id == id)?.Notes;   
            case DailyReportSection.Events_Delivery:
                return DailyReport?.Deliveries.FirstOrDefault(w => w.Id == id)?.Notes;   
            case DailyReportSection.Events_HealthSafety:
                return DailyReport?.HealthSafety.FirstOrDefault(w => w.Id == id)?.Notes;   
            case DailyReportSection.Events_Visitors:
                return DailyReport?.Visitors.FirstOrDefault(w => w.Id == id)?.Notes;
            default:
                return string.Empty;
        }
    }

    #endregion

    #region Isnone Management

    /// <summary>
    /// The parameterless overloads flip the current none flag. The overloads with arguments set an
    /// explicit state, which group toggles use.
    /// </summary>
    private Task ToggleWorkforceIsNone() => ToggleWorkforceIsNone(!DailyReport.WorkforceIsNone);

    private async Task ToggleWorkforceIsNone(bool isNone, bool shouldSave = true)
    {
        // No-op when the section already has entries or a comment, since it can't be "none" then,
        // or when the flag already equals the requested value.
        if (DailyReport.HasWorkforceOrComment || DailyReport.WorkforceIsNone == isNone)
        {
            return;
        }

        DailyReport.WorkforceIsNone = isNone;
        await RaisePropertyChanged(nameof(CanAddWorkforce));
        await RaisePropertyChanged(nameof(HasWorkForceOrWorkforceIsNone));
        await RaisePropertyChanged(nameof(WorkforceTitle));

        // Group toggles pass false here and save once after all their sections have changed.
        if (shouldSave)
        {
            await Save();
        }

        AddWorkforceCommand.RaiseCanExecuteChanged();
    }

    private Task ToggleEquipmentIsNone() => ToggleEquipmentIsNone(!DailyReport.EquipmentIsNone);

    private async Task ToggleEquipmentIsNone(bool isNone, bool shouldSave = true)
    {
        if (DailyReport.HasEquipmentOrComment || DailyReport.EquipmentIsNone == isNone)
        {
            return;
        }

        DailyReport.EquipmentIsNone = isNone;
        await RaisePropertyChanged(nameof(CanAddEquipment));
        await RaisePropertyChanged(nameof(HasEquipmentOrEquipmentIsNone));
        await RaisePropertyChanged(nameof(EquipmentTitle));

        if (shouldSave)
        {
            await Save();
        }

        AddEquipmentCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The target is the inverse of the group's IsNone. It is applied to both sections, then one
    /// Save follows. For example, if the group is not none and photos has items, the photos toggle
    /// is skipped and only documents is marked none.
    /// </summary>
    private async Task ToggleNoRelatedItems()
    {
        var isNone = !RelatedItemsGroup.IsNone;
        await TogglePhotosIsNone(isNone, false);
        await ToggleDocumentsIsNone(isNone, false);
        await Save();
    }

    private Task TogglePhotosIsNone() => TogglePhotosIsNone(!DailyReport.PhotosIsNone);

    private async Task TogglePhotosIsNone(bool isNone, bool shouldSave = true)
    {
        if (DailyReport.HasPhotosOrComment || DailyReport.PhotosIsNone == isNone)
        {
            return;
        }

        DailyReport.PhotosIsNone = isNone;
        await RaisePropertyChanged(nameof(CanAddPhotos));
        await RaisePropertyChanged(nameof(HasPhotosOrPhotosIsNone));
        await RaisePropertyChanged(nameof(PhotosTitle));

        if (shouldSave)
        {
            await Save();
        }

        AddPhotoCommand.RaiseCanExecuteChanged();
    }

    private Task ToggleDocumentsIsNone() => ToggleDocumentsIsNone(!DailyReport.DocumentsIsNone);

    private async Task ToggleDocumentsIsNone(bool isNone, bool shouldSave = true)
    {
        if (DailyReport.HasDocumentsOrComment || DailyReport.DocumentsIsNone == isNone)
        {
            return;
        }

        DailyReport.DocumentsIsNone = isNone;
        await RaisePropertyChanged(nameof(CanLinkDocuments));
        await RaisePropertyChanged(nameof(HasDocumentsOrDocumentsIsNone));
        await RaisePropertyChanged(nameof(DocumentsTitle));

        await RaisePropertyChanged(nameof(DailyReport.HasDocumentsOrComment));

        if (shouldSave)
        {
            await Save();
        }

        LinkDocumentsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unlike the other section toggles, this one has no explicit-state overload. It flips the flag
    /// and always saves, returning early only when observations has entries or a comment.
    /// </summary>
    private async Task ToggleObservationsIsNone()
    {
        if (DailyReport.HasObservationsOrComment)
        {
            return;
        }

        DailyReport.ObservationsIsNone = !DailyReport.ObservationsIsNone;
        await RaisePropertyChanged(nameof(CanAddObservations));
        await RaisePropertyChanged(nameof(HasObservationsOrObservationsIsNone));
        await RaisePropertyChanged(nameof(ObservationsTitle));
        await Save();
        AddObservationCommand.RaiseCanExecuteChanged();
    }
    
    /// <summary>
    /// Follows the same group pattern as ToggleNoRelatedItems, applied to workforce and equipment.
    /// </summary>
    private async Task ToggleNoResources()
    {
        var isNone = !ResourcesGroup.IsNone;
        await ToggleWorkforceIsNone(isNone, false);
        await ToggleEquipmentIsNone(isNone, false);
        await Save();
    }

    /// <summary>
    /// Applies one target state to all three event sections, each skipped if it has content, then
    /// saves once.
    /// </summary>
    private async Task ToggleNoEvents()
    {
        var isNone = !EventsGroup.IsNone;
        await ToggleHealthSafetyIsNone(isNone, false);
        await ToggleVisitorsIsNone(isNone, false);
        await ToggleDeliveryIsNone(isNone, false);
        await Save();
    }

    private Task ToggleHealthSafetyIsNone() => ToggleHealthSafetyIsNone(!DailyReport.HealthSafetyIsNone);

    private async Task ToggleHealthSafetyIsNone(bool isNone, bool shouldSave = true)
    {
        if (DailyReport.HasHealthSafetyOrComment || DailyReport.HealthSafetyIsNone == isNone)
        {
            return;
        }

        DailyReport.HealthSafetyIsNone = isNone;
        await RaisePropertyChanged(nameof(CanAddHealthSafety));
        await RaisePropertyChanged(nameof(HasHealthSafetyOrHealthSafetyIsNone));
        await RaisePropertyChanged(nameof(HealthSafetyTitle));

        if (shouldSave)
        {
            await Save();
        }

        AddHealthSafetyCommand.RaiseCanExecuteChanged();
    }

    private Task ToggleVisitorsIsNone() => ToggleVisitorsIsNone(!DailyReport.VisitorsIsNone);

    private async Task ToggleVisitorsIsNone(bool isNone, bool shouldSave = true)
    {
        if (DailyReport.HasVisitorsOrComment || DailyReport.VisitorsIsNone == isNone)
        {
            return;
        }

        DailyReport.VisitorsIsNone = isNone;
        await RaisePropertyChanged(nameof(CanAddVisitor));
        await RaisePropertyChanged(nameof(HasVisitorsOrVisitorsIsNone));
        await RaisePropertyChanged(nameof(VisitorsTitle));

        if (shouldSave)
        {
            await Save();
        }

        AddVisitorCommand.RaiseCanExecuteChanged();
    }
    
    private Task ToggleDeliveryIsNone() => ToggleDeliveryIsNone(!DailyReport.DeliveryIsNone);

    private async Task ToggleDeliveryIsNone(bool isNone, bool shouldSave = true)
    {
        if (DailyReport.HasDeliveryOrComment || DailyReport.DeliveryIsNone == isNone)
        {
            return;
        }

        DailyReport.DeliveryIsNone = isNone;
        await RaisePropertyChanged(nameof(CanAddDelivery));
        await RaisePropertyChanged(nameof(HasDeliveryOrDeliveryIsNone));
        await RaisePropertyChanged(nameof(DeliveryTitle));

        if (shouldSave)
        {
            await Save();
        }

        AddDeliveryCommand.RaiseCanExecuteChanged();
    }

    #endregion

    #region Weather

    /// <summary>
    /// The checks run in order and the first match wins. Approved or completed reports are Locked
    /// if the date is in the future or weather is missing. For example, an approved past report
    /// with no weather is Locked. Otherwise a future date gives Future and existing weather gives
    /// Available. Without weather, being offline gives Offline, a project lacking latitude or
    /// longitude gives LocationUnavailable, and anything left is Unavailable.
    /// </summary>
    private WeatherStatus GetWeatherStatus()
    {
        var isFutureDate = DailyReport.DateReport.Date > DateTimeOffset.Now.Date;
        if ((DailyReport.Status == ReportStatus.Approved || DailyReport.Status == ReportStatus.Completed) && (isFutureDate || !DailyReport.HasWeather))
        {
            return WeatherStatus.Locked;
        }

        if (isFutureDate)
        {
            return WeatherStatus.Future;
        }

        if (DailyReport.HasWeather)
        {
            return WeatherStatus.Available;
        }

        if (!_connectivityService.IsConnected)
        {
            return WeatherStatus.Offline;
        }

        // Reads Project.Settings directly, so this check runs only once Project has been loaded.
        if (!Project.Settings.Latitude.HasValue || !Project.Settings.Longitude.HasValue)
        {
            return WeatherStatus.LocationUnavailable;
        }

        return WeatherStatus.Unavailable;
    }

    /// <summary>
    /// Locked, Future, Offline and LocationUnavailable end here without any request. Unavailable
    /// fetches initial weather. Available skips the fetch, and both continue to the staleness
    /// check.
    /// </summary>
    private async Task InitWeather()
    {
        var weatherStatus = GetWeatherStatus();
        switch (weatherStatus)
        {
            case WeatherStatus.Locked:
            case WeatherStatus.Future:
            case WeatherStatus.Offline:
            case WeatherStatus.LocationUnavailable:
                return;
        }

        if (weatherStatus == WeatherStatus.Unavailable)
        {
            await UpdateWeather(await _dailyReportService.GetWeather(DailyReport.ToDailyReport()));
        }
        await RefreshWeatherIfNeeded();
    }

    /// <summary>
    /// Refreshing needs an existing weather record id. Reports with no weather yet are left to
    /// InitWeather's initial fetch.
    /// </summary>
    private async Task RefreshWeather()
    {
        if (_dailyReport.Weather == null)
        {
            return;
        }

        var weather = await _dailyReportService.UpdateWeather(_dailyReport.ProjectId, _dailyReport.Id, _dailyReport.Weather.Id);
        await UpdateWeather(weather);
    }

    /// <summary>
    /// Weather counts as stale when it was never requested or was last requested more than 15
    /// minutes ago. A stale refresh runs when nothing was requested yet, when the report date
    /// equals today's local date, or when the last request fell on the report's date. Example: an
    /// in-progress report for today last requested 20 minutes ago refreshes, while one requested 10
    /// minutes ago does not.
    /// </summary>
    private async Task RefreshWeatherIfNeeded()
    {
        var now = DateTimeOffset.Now;
        var lastRequested = DailyReport.Weather?.LastRequested;
        var durationSinceLastRefresh = (now - lastRequested)?.Duration();
        var isTodayInProjectTimezone = now.Date == DailyReport.DateReport.Date;

        var lastRequestWasYesterday = lastRequested.HasValue && lastRequested.Value.Date == DailyReport.DateReport.Date;
        var isStale = !lastRequested.HasValue || !durationSinceLastRefresh.HasValue || durationSinceLastRefresh.Value.TotalMinutes > 15;
        var shouldRefresh = isStale && (!lastRequested.HasValue || isTodayInProjectTimezone || !isTodayInProjectTimezone && lastRequestWasYesterday);
        
        // Only in-progress and unassigned reports refresh. Reports in other statuses keep their
        // stored weather.
        switch (DailyReport.Status)
        {
            case ReportStatus.InProgress when shouldRefresh:
            case ReportStatus.Unassigned when shouldRefresh:
                await RefreshWeather();
                break;
        }
    }
    
    /// <summary>
    /// A null result from the service leaves the current weather untouched. Otherwise the weather
    /// is wrapped in a new view model and the status and visibility are re-raised.
    /// </summary>
    private async Task UpdateWeather(DailyReportWeather weather)
    {
        if (weather == null)
        {
            return;
        }

        DailyReport.Weather = new WeatherViewModel(weather, TextProvider);
        await RaisePropertyChanged(nameof(WeatherStatus));
        await RaisePropertyChanged(nameof(ShowWeather));
    }

    #endregion

    #region Approval/Rejection

    /// <summary>
    /// Called from the DailyReport and Project setters and from RefreshAll. It re-raises the status
    /// flags, the add permissions and the section titles, and then asks each command to re-query
    /// its CanExecute, since those guards read the same report state.
    /// </summary>
    private async Task RaiseReportStatusPropertiesChanged()
    {
        await DailyReport.RaisePropertyChanged(nameof(DailyReport.Status));
        await RaisePropertyChanged(nameof(CanCommit));
        await RaisePropertyChanged(nameof(CanReview));
        await RaisePropertyChanged(nameof(CanSubmit));
        await RaisePropertyChanged(nameof(IsSubmitVisible));
        
        await RaisePropertyChanged(nameof(CanAddWorkforce));
        await RaisePropertyChanged(nameof(CanAddEquipment));
        await RaisePropertyChanged(nameof(CanAddPhotos));
        await RaisePropertyChanged(nameof(CanLinkDocuments));
        await RaisePropertyChanged(nameof(CanAddObservations));
        await RaisePropertyChanged(nameof(CanAddVisitor));
        await RaisePropertyChanged(nameof(CanAddHealthSafety));
        await RaisePropertyChanged(nameof(CanAddDelivery));
        await RaisePropertyChanged(nameof(CanAddToReport));
        await RaisePropertyChanged(nameof(WorkforceTitle));
        await RaisePropertyChanged(nameof(EquipmentTitle));
        await RaisePropertyChanged(nameof(ObservationsTitle));
        await RaisePropertyChanged(nameof(HealthSafetyTitle));
        await RaisePropertyChanged(nameof(DeliveryTitle));
        await RaisePropertyChanged(nameof(VisitorsTitle));
        await RaisePropertyChanged(nameof(ShowWeather));
        await RaisePropertyChanged(nameof(ShowUpdateBanner));
        await RaisePropertyChanged(nameof(WeatherStatus));
        
        AddWorkforceCommand.RaiseCanExecuteChanged();
        DeleteWorkforceCommand.RaiseCanExecuteChanged();
        NavigateToWorkforceCommand.RaiseCanExecuteChanged();
        ToggleNoWorkforceCommand.RaiseCanExecuteChanged();
        AddEquipmentCommand.RaiseCanExecuteChanged();
        DeleteEquipmentCommand.RaiseCanExecuteChanged();
        NavigateToEquipmentCommand.RaiseCanExecuteChanged();
        ToggleNoEquipmentCommand.RaiseCanExecuteChanged();
        ToggleNoRelatedItemsCommand.RaiseCanExecuteChanged();
        ToggleNoDocumentsCommand.RaiseCanExecuteChanged();
        CommitCommand.RaiseCanExecuteChanged();
        SubmitCommand.RaiseCanExecuteChanged();
        ApproveCommand.RaiseCanExecuteChanged();
        RejectCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        // Uses null-conditional access because the report, or its comment command, may not be set
        // when this runs.
        DailyReport?.AddCommentCommand?.RaiseCanExecuteChanged();
        EditReportDetailsCommand.RaiseCanExecuteChanged();
        ShowAddMenuCommand.RaiseCanExecuteChanged();

        AddObservationCommand.RaiseCanExecuteChanged();
        AddHealthSafetyCommand.RaiseCanExecuteChanged();
        DeleteObservationCommand.RaiseCanExecuteChanged();
        DeleteHealthSafetyCommand.RaiseCanExecuteChanged();
        NavigateToObservationCommand.RaiseCanExecuteChanged();
        NavigateToHealthSafetyCommand.RaiseCanExecuteChanged();
        ToggleNoObservationsCommand.RaiseCanExecuteChanged();
        ToggleNoHealthSafetyCommand.RaiseCanExecuteChanged();
        ToggleNoDeliveryCommand.RaiseCanExecuteChanged();

        AddPhotoCommand.RaiseCanExecuteChanged();
        LinkDocumentsCommand.RaiseCanExecuteChanged();
        AddDeliveryCommand.RaiseCanExecuteChanged();
        DeleteDeliveryCommand.RaiseCanExecuteChanged();
        NavigateToDeliveryCommand.RaiseCanExecuteChanged();
        ToggleNoDeliveryCommand.RaiseCanExecuteChanged();
        
        ToggleNoResourcesCommand.RaiseCanExecuteChanged();
        ToggleNoEventsCommand.RaiseCanExecuteChanged();
        AddVisitorCommand.RaiseCanExecuteChanged();
        DeleteVisitorCommand.RaiseCanExecuteChanged();
        NavigateToVisitorCommand.RaiseCanExecuteChanged();
        ToggleNoVisitorCommand.RaiseCanExecuteChanged();
    }

    #endregion

    #region Admins

    /// <summary>
    /// Photo detail is the full-screen preview. Annotation stays off unless the caller asks for it.
    /// </summary>
    private void NavigateToPhotoDetail(DailyReportPhotoViewModel photoViewModel, bool canAnnotate = false)
    {
        ShowPhotoFullScreen(photoViewModel, canAnnotate);
    }

    #endregion

    #region Jump to

    /// <summary>
    /// Closes modals first so the scroll lands on the main list, then asks the view to scroll
    /// through a message.
    /// </summary>
    private async Task JumpToSection(DailyReportSection section)
    {
        await CloseAllModal();
        _messenger.Publish(new DailyReportScrollToMessage(this, section));
    }

    #endregion

    #region Report submit

    /// <summary>
    /// The confirmation screen lists unfilled sections and returns true to proceed. After
    /// submitting, a full refresh re-reads status and permissions.
    /// </summary>
    private async Task SubmitReport()
    {
        var result = await ShowViewModelWithResult<DailyReportConfirmViewModel, DailyReportConfirmViewModel.NavigationParams, bool>(GetConfirmParams());
        if (result)
        {
            await _dailyReportService.Submit(DailyReport.ToDailyReport());
            await Refresh();
        }
    }

    #endregion

    #region Report Details
    /// <summary>
    /// Opens the create-or-edit modal in edit mode for this report. The report date is passed as a
    /// string.
    /// </summary>
    private void EditReportDetails()
    {
        ShowModalViewModel<CreateOrEditDailyReportViewModel>(true, null, new
        {
            reportDate = DailyReport.DateReport.ToString(),
            ProjectId = DailyReport.ProjectId,
            canEdit = true,
            id = _dailyReportId
        });
    }
    #endregion

    /// <summary>
    /// Same confirmation flow as submit, but it commits the report, which the CanCommit guard
    /// limits to reports with no reviewer.
    /// </summary>
    private async Task CommitReport()
    {
        var result = await ShowViewModelWithResult<DailyReportConfirmViewModel, DailyReportConfirmViewModel.NavigationParams, bool>(GetConfirmParams());
        if (result)
        {
            await _dailyReportService.Commit(DailyReport.ToDailyReport());
            await Refresh();
        }
    }

    /// <summary>
    /// A section is reported missing only when it has no entries and was not marked none. For
    /// example, no workforce and no none flag adds Workforce, while photos marked none are left
    /// out. Weather and comments are never checked.
    /// </summary>
    private DailyReportConfirmViewModel.NavigationParams GetConfirmParams()
    {
        var navigationParams = new DailyReportConfirmViewModel.NavigationParams
        {
            HasReviewer = DailyReport.HasReviewer
        };

        if (!DailyReport.HasWorkforce && !DailyReport.WorkforceIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Workforce;
        }

        if (!DailyReport.HasEquipment && !DailyReport.EquipmentIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Equipment;
        }

        if (!DailyReport.HasObservations && !DailyReport.ObservationsIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Observations;
        }

        if (!DailyReport.HasPhotos && !DailyReport.PhotosIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Photos;
        }

        if (!DailyReport.HasDocuments && !DailyReport.DocumentsIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Documents;
        }

        if (!DailyReport.HasDelivery && !DailyReport.DeliveryIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Events_Delivery;
        }

        if (!DailyReport.HasVisitors && !DailyReport.VisitorsIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Events_Visitors;
        }

        if (!DailyReport.HasHealthSafety && !DailyReport.HealthSafetyIsNone)
        {
            navigationParams.MissingSections |= DailyReportSection.Events_HealthSafety;
        }

        return navigationParams;
    }

    /// <summary>
    /// A null result or a false Result means the dialog was dismissed, and nothing happens. The
    /// comment is cut to 2000 characters. Any comment the service returns is placed first in the
    /// comment list under the current account before the refresh.
    /// </summary>
    private async Task ApproveReport()
    {
        var result = await ShowViewModelWithResult<DailyReportApproveRejectViewModel, bool, DailyReportApproveRejectViewModel.ReturnParams>(true);
        if (result != null && result.Result)
        {
            var comment = await _dailyReportService.Approve(DailyReport.ToDailyReport(), result.Comment.Truncate(2000));
            if (comment != null)
            {
                DailyReport.Comments.Insert(0, new CommentViewModel(comment, AccountService.Account.Id));
            }

            await Refresh();
        }

    }

    /// <summary>
    /// Mirrors ApproveReport with the rejection call. Dialog parameter false selects the reject
    /// mode.
    /// </summary>
    private async Task RejectReport()
    {
        var result = await ShowViewModelWithResult<DailyReportApproveRejectViewModel, bool, DailyReportApproveRejectViewModel.ReturnParams>(false);
        if (result != null && result.Result)
        {
            var comment = await _dailyReportService.Reject(DailyReport.ToDailyReport(), result.Comment.Truncate(2000));
            if (comment != null)
            {
                DailyReport.Comments.Insert(0, new CommentViewModel(comment, AccountService.Account.Id));
            }

            await Refresh();
        }
    }

    #region Photo Operations

    /// <summary>
    /// A null image result means the capture was cancelled. The photo is saved as a report entity
    /// first. If saving yields nothing, an error is logged and shown.
    /// </summary>
    private async Task TakeNewPhoto()
    {
        var imageResult = await _photoService.TakeNewPhoto();
        if (imageResult == null)
        {
            return;
        }

        var items = await SaveReportPhotoEntities(new[] { imageResult });
        var cameraPhoto = items.Safe().FirstOrDefault();
        if (cameraPhoto == null)
        {
            Logger.Log(global::LannoDor.Logging.LogLevel.Error, "TakeNewPhoto: local save of photo entity returns null");
            await ShowGenericErrorMessage();
            return;
        }

        // When the user asked to edit, the new photo opens full screen with annotation, and
        // ExecuteIfPossible runs only if the command allows it. Otherwise the photo is added
        // straight to the report.
        if (imageResult.ShouldEdit)
        {
            var cameraPhotoVm = new DailyReportPhotoViewModel(cameraPhoto, _storageInfo, DailyReport.CanEditSectionData, _projectUsers.FirstOrFormerUser(x => x.UserId == cameraPhoto.UserCreatedId, cameraPhoto.UserCreatedId)?.FullName, true);
            DisplayFullScreenAndAnnotate.ExecuteIfPossible(cameraPhotoVm);
        }
        else
        {
            InsertPhoto(cameraPhoto);
        }
    }

    /// <summary>
    /// An empty or missing selection saves nothing, and InsertPhotos then receives an empty array.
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
    /// Only report photo view models are handled. Other photo types from the messenger are ignored.
    /// </summary>
    private void InsertPhoto(IPhotoViewModel photo)
    {
        if (photo is DailyReportPhotoViewModel dailyReportPhotoViewModel)
        {
            InsertPhotos(new[] { dailyReportPhotoViewModel.ToDailyReportPhoto() });
        }
    }

    private void InsertPhoto(DailyReportPhoto photo)
    {
        InsertPhotos(new[] { photo });
    }

    /// <summary>
    /// Pending uploads are triggered without awaiting, and the photos are added to the report right
    /// away using the stored storage info and users.
    /// </summary>
    private void InsertPhotos(DailyReportPhoto[] photos)
    {
        _photoService.CheckAndUploadPendings().FireAndForget();
        DailyReport.InsertPhotos(_storageInfo, _projectUsers, photos);
    }

    private async Task UpdatePhoto(IPhotoViewModel photo)
    {
        if (photo is DailyReportPhotoViewModel viewModel)
        {
            await _dailyReportService.UpdatePhoto(viewModel.ToDailyReportPhoto());
        }
    }

    /// <summary>
    /// Skips the service call when there are no images and returns an empty array, so callers never
    /// receive null from this path.
    /// </summary>
    private async Task<DailyReportPhoto[]> SaveReportPhotoEntities(ImageResult[] imageResults)
    {
        if (imageResults.None())
        {
            return Array.Empty<DailyReportPhoto>();
        }

        return await _dailyReportService.CreatePhotos(DailyReport.ProjectId, DailyReport.Id, imageResults);
    }

    /// <summary>
    /// The preview receives the full report photo list, with the chosen photo as current.
    /// </summary>
    private void ShowPhotoFullScreen(DailyReportPhotoViewModel photoVm, bool canAnnotatePhoto = false)
    {
        ShowViewModel<PhotoPreviewViewModel, PhotoPreviewNavModel>(new PhotoPreviewNavModel
        {
            CanAnnotatePhoto = canAnnotatePhoto,
            Photos = DailyReport.Photos,
            CurrentPhoto = photoVm
        });
    }

    /// <summary>
    /// Despite its name, this hands the photo's URL and local path to the share helper, anchored on
    /// the originating view.
    /// </summary>
    private async Task DownloadPhoto(DailyReportPhotoViewModel photoViewModel, object originatingView)
    {
        await ShareHelper.SharePhoto(originatingView, photoViewModel.Url, photoViewModel.LocalPath);
    }

    /// <summary>
    /// The photo is looked up by id in this report. Actions other than edit, download and delete
    /// are ignored.
    /// </summary>
    private void HandlePhotoMenuAction(PhotoMenuActionMessage message)
    {
        var reportPhotoViewModel = DailyReport.Photos.FirstOrDefault(p => p.Id == message.PhotoId) as DailyReportPhotoViewModel;
        switch (message.PhotoMenuAction)
        {
            case PhotoMenuAction.Edit:
                NavigateToPhotoDetail(reportPhotoViewModel);
                break;
            case PhotoMenuAction.Download:
                DownloadPhoto(reportPhotoViewModel, message.Parameter).FireAndForget();
                break;
            case PhotoMenuAction.Delete:
                DeletePhoto(reportPhotoViewModel).FireAndForget();
                break;
        }
    }

    #endregion
}
