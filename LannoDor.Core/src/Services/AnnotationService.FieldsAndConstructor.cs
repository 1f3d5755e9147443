/*
 * Holds the state and wiring of the annotation service: reactive subjects that publish selection,
 * measure, count-group, layer and edit events, services resolved lazily from the MvvmCross
 * container, and the observable lists of layers and groups. The constructor stores the injected
 * services, builds the layer lists, seeds the colour and edition-mode subjects from the current
 * property values, and subscribes to account settings and to throttled measure-area refresh
 * requests. Permission properties are computed from the current project role on each read. The
 * remaining methods repair count groups that have no layer, keep CountGroups in step when groups
 * are added or removed, and route issue updates for the open document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra.Single;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using Sentry;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Threading;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Interfaces.Takeoffs;
using LannoDor.Core.Interfaces.Workflow;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using Newtonsoft.Json;
using Unit = System.Reactive.Unit;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    #region Fields
    #region CountGroups
    /// <summary>
    /// A plain Subject, so a subscriber only receives deletions published after it subscribes.
    /// </summary>
    private readonly ISubject<AnnotationGroupDeletion> _annotationGroupDeletedByUserSubject =
        new Subject<AnnotationGroupDeletion>();

    /// <summary>
    /// AddOrUpdateCountGroupAndItsAnnotations adds to this list and RemoveCountGroupsForLayers
    /// removes from it.
    /// </summary>
    public ObservableList<AnnotationGroup> CountGroups { get; } = new ObservableList<AnnotationGroup>();

    private readonly ISubject<GroupChangedArgs> _subjectNotifyCountUpdated =
        new Subject<GroupChangedArgs>();
    private readonly ISubject<AnnotationGroup> _layersForAnnotationGroupUpdated =
        new Subject<AnnotationGroup>();
    private readonly ISubject<Unit> _countsChanged = new Subject<Unit>();
    #endregion

    #region Measure
    /// <summary>
    /// Resolved from the IoC container on the first read of Value and cached afterwards, so these
    /// services need not be registered when this service is constructed.
    /// </summary>
    private readonly Lazy<IssueTrackingService> _issueTrackingService =
        new Lazy<IssueTrackingService>(() => Mvx.IoCProvider.Resolve<IssueTrackingService>());
    private readonly Lazy<PhotoService> _photoService =
        new Lazy<PhotoService>(() => Mvx.IoCProvider.Resolve<PhotoService>());
    private readonly Lazy<IAnalyticsService> _analyticsService =
        new Lazy<IAnalyticsService>(() => Mvx.IoCProvider.Resolve<IAnalyticsService>());
    /// <summary>
    /// BehaviorSubject starts at 0 and replays the latest value to each new subscriber, unlike the
    /// plain Subject fields.
    /// </summary>
    private readonly ISubject<double> _measuredCalibrationSubject = new BehaviorSubject<double>(0);
    /// <summary>
    /// Starts as null rather than an empty array, so subscribers see null before any selection is
    /// published.
    /// </summary>
    private readonly ISubject<AnnotationViewModel[]> _selectedAnnotationsSubject =
        new BehaviorSubject<AnnotationViewModel[]>(null);
    private readonly ISubject<int> _selectedAnnotationsCountSubject =
        new BehaviorSubject<int>(0);
    private readonly ISubject<LayerViewModel[]> _layersSubject =
        new BehaviorSubject<LayerViewModel[]>([]);
    #endregion
    private readonly ISubject<bool> _multiSelectModeEnabled =
        new BehaviorSubject<bool>(false);
    private readonly ISubject<AnnotationViewModel> _refreshMeasureAreaSubject =
        new Subject<AnnotationViewModel>();
    private readonly ISubject<Guid?> _selectedMeasureGroupsSubject =
        new Subject<Guid?>();
    private readonly ISubject<LineStyle> _lineStyleSelectedSubject =
        new BehaviorSubject<LineStyle>(LineStyle.Solid);
    /// <summary>
    /// Assigning a new Disposable here disposes the previous one; the constructor relies on this to
    /// cancel an older pixel count.
    /// </summary>
    private readonly SerialDisposable _refreshMeasureAreaDisposable =
        new SerialDisposable();

    /// <summary>
    /// Every Can* permission property reads this value, so the defaults apply until it is changed.
    /// </summary>
    private ProjectRole _projectRole = ProjectRole.StandardUser;

    #region MeasureTool
    private readonly Guid _cryptoPrivateNamespace = new Guid("6ba7b813-9dad-11d1-80b4-00c04fd430c8");
    private readonly Guid _cryptoPublicNamespace = new Guid("0402385e-62c4-424f-9745-a2bdeba71e0e");
    #endregion

    #region UI State
    /// <summary>
    /// Indicates whether annotation move/resize handle is visible when selected
    /// </summary>
    public bool ShowAnnotationMoveHandle { get; private set; } = true;
    #endregion
    #region AnnotationLayers

    private readonly Lazy<IWorkflowPinFilterService> _workflowPinFilterService =
        new Lazy<IWorkflowPinFilterService>(() => Mvx.IoCProvider.Resolve<IWorkflowPinFilterService>());

    public Color SelectedColor { get; private set; } = Color.Red;

    public LineStyle SelectedLineStyle { get; set; } = LineStyle.Solid;

    public UnitType PreviousUnitType { get; protected set; } = UnitType.US;
    #endregion
    #endregion

    #region Measure Tool
    #region Public
    /// <summary>
    /// Recomputed on each read by scanning TouchableAnnotations. An annotation counts only if it is
    /// not a measure, its layer is visible, it allows multi-select and IsValid passes.
    /// </summary>
    public int SelectableAnnotationsCount
    {
        get => TouchableAnnotations.Count(
            a =>
                a.AnnotationType != AnnotationType.Measure && 
                a.Layer.IsVisible &&
                a.CanMultiSelect &&
                a.IsValid()
        );
    }
    private readonly ISubject<bool> _updatingConnectedLayersSubject = new BehaviorSubject<bool>(false);
    private readonly List<AnnotationLayerChange> _annotationLayerChanges = [];
    private readonly ISubject<AnnotationLayerMove[]> _layerMovesSavedSubject =
        new Subject<AnnotationLayerMove[]>();
    private readonly ISubject<Annotation[]> _annotationsSavedSubject =
        new Subject<Annotation[]>();
    private readonly ISubject<AnnotationEdit> _hyperlinkEditedSubject =
        new Subject<AnnotationEdit>();
    private readonly ISubject<AnnotationPropertyChange> _annotationPropertiesChangedSubject =
        new Subject<AnnotationPropertyChange>();
    private readonly PendingTaskTracker _localWrites = new();
    // Held by an upload from reading the dirty rows until it writes them back as sent, and by each
    // local annotation write, so a write made meanwhile is not overwritten and stays dirty.
    private readonly AsyncLock _syncUpLock = new AsyncLock();
    #endregion
    #endregion

    private readonly ISubject<AnnotationViewModel[]> _annotationsPastedSubject =
        new Subject<AnnotationViewModel[]>();
    private readonly Point _delta = new Point(50, 50);
    private readonly Lazy<IssuesFilterService> _issuesFilterService =
        new Lazy<IssuesFilterService>(() => Mvx.IoCProvider.Resolve<IssuesFilterService>());
    private readonly Lazy<ITakeoffFilterService> _takeoffFilterService =
        new Lazy<ITakeoffFilterService>(() => Mvx.IoCProvider.Resolve<ITakeoffFilterService>());

    public List<DocumentAnnotationFilterItemViewModel> AnnotationFilters { get; } =
        new List<DocumentAnnotationFilterItemViewModel>();

    /// <summary>
    /// Replacing its Disposable disposes the previous filter subscription, so at most one is
    /// active.
    /// </summary>
    private readonly SerialDisposable _filterSubscription = new SerialDisposable();
    private readonly ISubject<int> _nbFiltersSubject = new BehaviorSubject<int>(0);
    /// <summary>
    /// Null until a touch layer result has been stored.
    /// </summary>
    private TouchLayerResult _previousLayerResult = null;
    private readonly ISubject<AnnotationViewModel[]> _touchEditStartedSubject =
        new Subject<AnnotationViewModel[]>();
    private readonly ISubject<AnnotationViewModel[]> _touchEditSavedSubject =
        new Subject<AnnotationViewModel[]>();
    private readonly ISubject<AnnotationViewModel> _annotationAddedSubject =
        new Subject<AnnotationViewModel>();
    /// <summary>
    /// Not readonly, so the list instance itself can be replaced.
    /// </summary>
    private List<Guid> _lockList = new List<Guid>();
    private readonly ISubject<AnnotationViewModel[]> _pencilStrokeDrawnSubject =
        new Subject<AnnotationViewModel[]>();
    private readonly ISubject<Annotation[]> _annotationsDeletedByUserSubject =
        new Subject<Annotation[]>();
    private readonly ISubject<int> _nbHiddenLayersSubject = new BehaviorSubject<int>(0);

    public ObservableList<MeasureGroupViewModel> MeasureGroups { get; } =
        new ObservableList<MeasureGroupViewModel>();

    private readonly List<AnnotationGroupChange> _measureGroupChanges = new List<AnnotationGroupChange>();
    /// <summary>
    /// Subscribers start in Read mode until another mode is published.
    /// </summary>
    private readonly ISubject<MeasureGroupMode> _measureGroupModeSubject =
        new BehaviorSubject<MeasureGroupMode>(MeasureGroupMode.Read);
    private readonly ISubject<AnnotationViewModel> _measureAnnotationGroupChangedSubject =
        new Subject<AnnotationViewModel>();
    private readonly ISubject<AnnotationViewModel> _measureAnnotationAddedSubject =
        new Subject<AnnotationViewModel>();
    private readonly ISubject<Guid> _measureAnnotationDeletedSubject = new Subject<Guid>();

    /// <summary>
    /// Field initializers have already run when the body starts, so SelectedColor is Red and the
    /// subjects exist before they are used here.
    /// </summary>
    public AnnotationService(
        IMvxMainThreadAsyncDispatcher dispatcher,
        IAnnotationManager annotationManager,
        IAccountService accountService,
        IDocumentService documentService,
        IDocumentServiceClient documentServiceClient,
        IDatabaseService db,
        IProjectService projectService,
        IMvxMessenger messenger,
        IDeviceInfo deviceInfo,
        IContextMenuService contextMenuService,
        IDocumentSettingService documentSettingService,
        IFolderLayerService folderLayerService,
        IConnectivityService connectivityService,
        ILoadingOverlay loadingOverlay,
        IMvxLanguageBinder languageBinder,
        IAsyncAlert asyncAlert,
        ILoggerFactory loggerFactory,
        ISmartPathService smartPathService,
        IFeatureService featureService,
        IWorkflowService workflowService
    )
    {
        _annotationManager = annotationManager;
        _dispatcher = dispatcher;
        _accountService = accountService;
        _documentService = documentService;
        _documentServiceClient = documentServiceClient;
        _db = db;
        _projectService = projectService;
        _messenger = messenger;
        _deviceInfo = deviceInfo;
        _contextMenuService = contextMenuService;
        _documentSettingService = documentSettingService;
        _folderLayerService = folderLayerService;
        _connectivityService = connectivityService;
        _loadingOverlay = loadingOverlay;
        _languageBinder = languageBinder;
        _asyncAlert = asyncAlert;
        // The logger is typed to this class, which its log entries reflect.
        _logger = loggerFactory.GetLogger<AnnotationService>();
        _smartPathService = smartPathService;
        _featureService = featureService;
        _workflowService = workflowService;

        AllLayers = new ObservableList<LayerViewModel>();
        // Only AllLayers raises OnCollectionChanged; the other layer lists have no handler
        // attached here.
        AllLayers.CollectionChanged += OnCollectionChanged;
        MyLayers = new ObservableList<LayerViewModel>();
        SharedLayers = new ObservableList<LayerViewModel>();
        MyManageableLayersAndShared = new ObservableList<LayerViewModel>();
        PublicDefaultLayers = new ObservableList<LayerViewModel>();

        // Seeded from the current property values, so a new subscriber gets Red and the current
        // Mode at once.
        _colorSelectedSubject = new BehaviorSubject<Color>(SelectedColor);
        _editionModeSubject = new BehaviorSubject<EditionMode>(Mode);

        // Each emission overwrites the field, keeping the stored sensitivity in step with the
        // account setting.
        _accountService
            .GetAndObserveStraightLineDrawingSensitivity()
            .Subscribe(sensitivity => _straightLineDrawingSensitivity = sensitivity);
        _accountService
            .GetAndObserveShowAnnotationMoveHandle()
            .Subscribe(show => ShowAnnotationMoveHandle = show);

        // Sample forwards at most the latest annotation per RefreshAreaValueSample interval and
        // drops the rest. Ten refresh requests inside one interval therefore start one count, for
        // the last annotation.
        _refreshMeasureAreaSubject
            .Sample(Constants.Measure.RefreshAreaValueSample)
            .Subscribe(annotation =>
            {
                var cts = new CancellationDisposable();
                // Assigning the new token source disposes the previous one, cancelling its token,
                // so a still-running count for an older request is asked to stop.
                _refreshMeasureAreaDisposable.Disposable = cts;
                // Started on the thread pool and not awaited, so the sampling subscriber returns
                // at once.
                Task.Run(() => _annotationManager.CountPixelsForArea(
                    cts.Token,
                    annotation.Id,
                    annotation.AnnotationManagerContextId
                ));
            });
    }

    /// <summary>
    /// Computed on each read, so a change to _projectRole applies immediately to all these
    /// permission checks.
    /// </summary>
    public bool CanEditOtherAnnotations => _projectRole.CanEditOtherAnnotations();

    public bool CanEditOtherLayers => _projectRole.CanEditOtherLayers();

    public bool CanEditOtherGroups => _projectRole.CanEditOtherGroups();

    public bool CanEditSmartLinks => _projectRole.CanEditSmartLinks();

    public bool CanMakePublicOrPrivate => _projectRole.CanMakePublicOrPrivate();

    /// <summary>
    /// False when no document viewer is set.
    /// </summary>
    public bool IsMeasureMode => DocumentViewerViewModel?.MeasureState ?? false;

    public bool ProjectDisablePublicDefaultLayer => _projectDisablePublicDefaultLayer;

    /// <summary>
    /// Repairs count groups saved with an empty LayerId, and only when a private default layer
    /// exists and at least one count group is present. Each such group is moved to that layer's
    /// ConnectedWithLayerId, its Data rewritten and marked dirty, then all are saved in one
    /// UpdateAll.
    /// </summary>
    private async Task ValidateCountGroupLegacy(
        IRepository<AnnotationGroup> repository,
        List<Layer> layers,
        AnnotationGroup[] annotationGroups,
        List<Annotation> annotations
    )
    {
        if (
            layers.Any(l => l.IsPrivateDefault)
            && annotationGroups.Any(g => g.GroupType == AnnotationGroupType.Count)
        )
        {
            var accountId = _accountService.Account.Id;

            // Data is deserialized for every count group, including those that already have a
            // layer, before the empty-LayerId filter runs.
            var countGroupWithNoLayers = annotationGroups
                .Where(group => group.GroupType == AnnotationGroupType.Count)
                .Select(group => new { Group = group, CountInfo = group.Data.Deserialize<Count>() })
                .Where(count => count.Group.LayerId == Guid.Empty)
                .ToArray();

            if (countGroupWithNoLayers.Any())
            {
                // First cannot throw here because the enclosing check already found a private
                // default layer.
                var privateLayer = layers.First(l => l.IsPrivateDefault);
                foreach (var countGroupWithNoLayer in countGroupWithNoLayers)
                {
                    countGroupWithNoLayer.Group.LayerId = privateLayer.ConnectedWithLayerId;
                    // Round-tripping through Count rewrites Data in the form Count serializes to.
                    countGroupWithNoLayer.Group.Data = countGroupWithNoLayer.CountInfo.Serialize();
                    countGroupWithNoLayer.Group.IsDirty = true;
                }
                // Only runs when at least one group needed repair, so no empty update is issued.
                await repository.UpdateAll(countGroupWithNoLayers.Select(count => count.Group).ToList());
            }
        }
    }

    /// <summary>
    /// Matches on Id only; if a group with the same Id is already listed, that listed instance is
    /// kept and the passed one is not inserted, but both paths still go on to save the group and
    /// its annotations.
    /// </summary>
    public async Task AddOrUpdateCountGroupAndItsAnnotations(AnnotationGroup group, Annotation[] annotations = null)
    {
        if (!CountGroups.Any(g => g.Id == group.Id))
        {
            CountGroups.Add(group);
        }
        await AddOrUpdateAnnotationGroupAndItsAnnotations(group, annotations);
    }

    /// <summary>
    /// Removal goes through the same path as a user-initiated group deletion.
    /// </summary>
    public Task RemoveCountGroup(Guid id) => DeleteAnnotationGroupByUser(id);

    /// <summary>
    /// Removes every count group whose LayerId is in layerIds and returns them; an empty array when
    /// none match.
    /// </summary>
    private AnnotationGroup[] RemoveCountGroupsForLayers(Guid[] layerIds)
    {
        var groupsToRemove = CountGroups
            .Where(g => layerIds.Any(id => id == g.LayerId))
            .ToArray();
        CountGroups.RemoveRange(groupsToRemove);
        return groupsToRemove;
    }

    public void UpdateAnnotationsIfNeeded(List<IssueModel> issues)
    {
        // Keeps issues whose document is the one open in the viewer; with no viewer or item the
        // left side is null, the comparison fails and nothing is kept.
        var documentIssues = issues
            .Where(im =>
                im.Document is not null
                && DocumentViewerViewModel?.DocumentItemViewModel?.GetId() == im.Document.Id
            )
            .ToList();
        foreach (var issue in documentIssues)
        {
            // Each matching issue is handled on its own by UpdateAnnotationIfNeeded.
            UpdateAnnotationIfNeeded(issue);
        }
    }
}
