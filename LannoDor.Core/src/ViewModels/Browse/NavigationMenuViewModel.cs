/*
 * View model for a project's side navigation menu, hosted by the browse screen in
 * CallingViewModel. Initialize reads the project id from that screen, loads the project, the
 * organization's trial status, licensed modules and feature flags, and from them computes
 * per-module access, pro-badge and visibility flags. The menu's commands mostly navigate by
 * clearing the stack back to HomeViewModel with the project id. If the user leaves the offline
 * view while downloads run, a slow-app warning is shown first. CallingViewModel must be set before
 * Initialize runs. The close-message subscription exists only between ViewWillAppear and
 * ViewWillDisappear.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ViewModels.Browse;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Agent;
using LannoDor.Core.ViewModels.DailyReports;
using LannoDor.Core.ViewModels.Plan;
using LannoDor.Core.ViewModels.Preferences;
using LannoDor.Core.ViewModels.Workflows;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Settings;

// ReSharper disable ExplicitCallerInfoArgument
namespace LannoDor.Core.ViewModels.Browse;

public class NavigationMenuViewModel : BaseViewModel, IHasCallingViewModel<IBaseBrowseViewModel>
{
    IBaseBrowseViewModel _callingViewModel;
    /// <summary>
    /// The hosting browse screen. Its type drives which entry is highlighted and whether Recently
    /// Viewed shows, so the setter raises change notifications for those derived flags.
    /// </summary>
    public IBaseBrowseViewModel CallingViewModel
    {
        get => _callingViewModel;
        set
        {
            _callingViewModel = value;
            RaisePropertyChanged(nameof(IsDocumentsSelected));
            RaisePropertyChanged(nameof(IsFavoritesSelected));
            RaisePropertyChanged(nameof(IsOfflineSelected));
            RaisePropertyChanged(nameof(IsCustomFormsSelected));
            RaisePropertyChanged(nameof(IsPlanSelected));
            RaisePropertyChanged(nameof(RecentlyViewedVisible));
        }
    }

    private bool _navigationMenuVisible;
    public bool NavigationMenuVisible
    {
        get => _navigationMenuVisible;
        set => SetProperty(ref _navigationMenuVisible, value);
    }

    /// <summary>
    /// Null until LoadContext has fetched the project; LoadContext raises the change afterwards.
    /// </summary>
    public string ProjectName => _project?.Name;

    private int _currentlyDownloadingCount;
    /// <summary>
    /// Fed by the download service subscription in the constructor, which keeps only counts for the
    /// current project.
    /// </summary>
    public int CurrentlyDownloadingCount
    {
        get => _currentlyDownloadingCount;
        set => SetProperty(ref _currentlyDownloadingCount, value);
    }

    private WorkflowTypeItemViewModel[] _workflowType;
    /// <summary>
    /// Menu items for workflow types, possibly ending with an ad item. A background sync can
    /// replace the array after the menu has opened.
    /// </summary>
    public WorkflowTypeItemViewModel[] WorkflowTypes
    {
        get => _workflowType;
        set => SetProperty(ref _workflowType, value);
    }

    public ICommand ToggleNavigationMenuCommand { get; private set; }
    public ICommand DocumentsCommand { get; private set; }
    public ICommand RecentlyViewedCommand { get; private set; }
    public ICommand FavoritesCommand { get; private set; }
    public ICommand OfflineCommand { get; private set; }
    public ICommand DailyReportsCommand { get; private set; }
    public ICommand WorkflowsCommand { get; private set; }
    public ICommand ProjectSettingsCommand { get; private set; }
    public ICommand OpenStackAgentCommand { get; private set; }
    public ICommand CustomFormsCommand { get; private set; }
    public ICommand PlanCommand { get; private set; }

    /// <summary>
    /// Favorites is hidden on phones and shown on every other form factor.
    /// </summary>
    public bool FavoritesVisible => _deviceInfo.FormFactor is not FormFactor.Phone;
    /// <summary>
    /// Recently Viewed is hidden while the menu is hosted by the custom form selection or plan
    /// screen.
    /// </summary>
    public bool RecentlyViewedVisible => CallingViewModel is not (CustomFormSelectionViewModel or PlanViewModel);

    /// <summary>
    /// Each selection flag highlights the menu entry whose screen type matches the hosting view
    /// model.
    /// </summary>
    public bool IsDocumentsSelected => CallingViewModel is FolderViewModel;
    public bool IsFavoritesSelected => CallingViewModel is FavoritesViewModel;
    public bool IsOfflineSelected => CallingViewModel is OfflineItemsViewModel;
    public bool IsCustomFormsSelected => CallingViewModel is CustomFormSelectionViewModel;
    public bool IsPlanSelected => CallingViewModel is PlanViewModel;

    private bool _hasTrialAccount;
    public bool HasTrialAccount
    {
        get => _hasTrialAccount;
        // Raises every module's access and pro-badge properties, because the badge flags read the
        // trial state.
        set
        {
            SetProperty(ref _hasTrialAccount, value);
            RaisePropertyChanged(nameof(HasDailyReportsAccess));
            RaisePropertyChanged(nameof(IsDailyReportsProBadgeVisible));
            RaisePropertyChanged(nameof(HasWorkflowsAccess));
            RaisePropertyChanged(nameof(IsWorkflowsProBadgeVisible));
            RaisePropertyChanged(nameof(HasCustomFormsAccess));
            RaisePropertyChanged(nameof(IsCustomFormsProBadgeVisible));
            RaisePropertyChanged(nameof(HasPlanAccess));
            RaisePropertyChanged(nameof(IsPlanProBadgeVisible));
        }
    }

    /// <summary>
    /// Each module follows the same pattern: an organization-level license flag, a module-enabled
    /// flag and a project-role check. Access needs both role and enabled. All of them read false
    /// until LoadContext has loaded the project and licensed modules.
    /// </summary>
    private bool HasDailyReportsProLicense => _licensedModules?.OrganizationDailyReport ?? false;
    private bool HasDailyReportsEnabled => _licensedModules?.DailyReport ?? false;
    private bool HasDailyReportsRoleAccess => _project?.ProjectRole.HasDailyReportsAccess() ?? false;
    public bool HasDailyReportsAccess => HasDailyReportsRoleAccess && HasDailyReportsEnabled;

    /// <summary>
    /// Example: a trial organization with DailyReport enabled shows the badge. A non-trial
    /// organization without OrganizationDailyReport shows it too. A non-trial organization with
    /// that license does not. Nothing shows before the licensed modules load.
    /// </summary>
    public bool IsDailyReportsProBadgeVisible =>
        _licensedModules != null && ((HasTrialAccount && HasDailyReportsEnabled) || !HasDailyReportsProLicense);

    /// <summary>
    /// Set once in Initialize with no notification from the setter, so Initialize raises the change
    /// itself.
    /// </summary>
    public bool DailyReportsVisible { get; private set; }

    private bool HasWorkflowsProLicense => _licensedModules?.OrganizationWorkflow ?? false;
    private bool HasWorkflowsEnabled => _licensedModules?.Workflow ?? false;
    private bool HasWorkflowsRoleAccess => _project?.ProjectRole.HasWorkflowAccess() ?? false;
    public bool HasWorkflowsAccess => HasWorkflowsRoleAccess && HasWorkflowsEnabled;

    public bool IsWorkflowsProBadgeVisible =>
        _licensedModules != null && ((HasTrialAccount && HasWorkflowsEnabled) || !HasWorkflowsProLicense);

    public bool WorkflowVisible { get; private set; }

    private bool HasCustomFormsProLicense => _licensedModules?.OrganizationCustomForms ?? false;
    private bool HasCustomFormsEnabled => _licensedModules?.CustomForms ?? false;
    private bool HasCustomFormsRoleAccess => _project?.ProjectRole.HasCustomFormsAccess() ?? false;
    public bool HasCustomFormsAccess => HasCustomFormsRoleAccess && HasCustomFormsEnabled;

    public bool IsCustomFormsProBadgeVisible =>
        _licensedModules != null && ((HasTrialAccount && HasCustomFormsEnabled) || !HasCustomFormsProLicense);
    public bool CustomFormsVisible { get; private set; }

    private bool HasSchedulerProLicense => _licensedModules?.OrganizationScheduler ?? false;
    private bool HasSchedulerEnabled => _licensedModules?.Scheduler ?? false;
    private bool HasPlanRoleAccess => _project?.ProjectRole.HasPlanAccess() ?? false;
    public bool HasPlanAccess => HasPlanRoleAccess && HasSchedulerEnabled;

    /// <summary>
    /// Unlike the other modules' badges, the Plan badge also requires the project role to grant
    /// plan access.
    /// </summary>
    public bool IsPlanProBadgeVisible =>
        _licensedModules != null && HasPlanRoleAccess && ((HasTrialAccount && HasSchedulerEnabled) || !HasSchedulerProLicense);

    public bool PlanVisible { get; private set; }

    bool _hasWorkflowsAvailable;
    public bool HasWorkflowsAvailable
    {
        get => _hasWorkflowsAvailable;
        set
        {
            SetProperty(ref _hasWorkflowsAvailable, value);
            RaisePropertyChanged(nameof(HasWorkflowMenuButton));
        }
    }
    /// <summary>
    /// Re-evaluated on every read, and notified when HasWorkflowsAvailable changes.
    /// </summary>
    public bool HasWorkflowMenuButton => CheckHasWorkflowMenuButton();

    /// <summary>
    /// "new_text" only for a non-trial organization holding the organization workflow license;
    /// "pro" otherwise, including before the licensed modules load.
    /// </summary>
    public string WorkflowsBadgeText => HasWorkflowsProLicense && !HasTrialAccount ? "new_text" : "pro";

    /// <summary>
    /// Requires both the feature flag and the ChatWithPlans module; false until LoadContext has
    /// run.
    /// </summary>
    public bool HasStackAgent => _isStackAgentFeatureEnabled && _licensedModules is { ChatWithPlans: true };

    bool _isStackAgentFeatureEnabled;

    /// <summary>
    /// Holds the current messenger subscription. Assigning a new one disposes the previous, so
    /// repeated ViewWillAppear calls never stack subscriptions.
    /// </summary>
    private readonly SerialDisposable _messageSubscription = new();

    readonly IDocumentDownloadService _documentDownloadService;
    readonly IOrganizationService _organizationService;
    readonly IWorkflowService _workflowService;
    readonly IProjectService _projectService;
    readonly IFeatureService _featureService;
    readonly IDeviceInfo _deviceInfo;
    readonly IAsyncAlert _asyncAlert;
    readonly ICustomFormsService _customFormsService;
    readonly ICustomFormService _customFormService;

    /// <summary>
    /// Chooses between the local custom form selection screen and the online custom form view in
    /// CustomFormsClicked.
    /// </summary>
    bool _customFormsShowLocal;
    Guid _projectId;
    Project _project;
    LicensedModules _licensedModules;
    /// <summary>
    /// Makes sure the onboarding analytics event is tracked at most once per menu instance.
    /// </summary>
    bool _pendoGuideShown;

    public NavigationMenuViewModel(
        IDocumentDownloadService documentDownloadService,
        IOrganizationService organizationService,
        IWorkflowService workflowService,
        IProjectService projectService,
        IFeatureService featureService,
        IDeviceInfo deviceInfo,
        IAsyncAlert asyncAlert,
        ICustomFormsService customFormsService,
        ICustomFormService customFormService)
    {
        _documentDownloadService = documentDownloadService;
        _organizationService = organizationService;
        _workflowService = workflowService;
        _projectService = projectService;
        _featureService = featureService;
        _deviceInfo = deviceInfo;
        _asyncAlert = asyncAlert;
        _customFormsService = customFormsService;
        _customFormService = customFormService;

        // Pairs arrive keyed by project id. Only counts for this menu's project update the
        // property, so downloads in other projects leave the count untouched.
        this.Observe(_documentDownloadService.ObserveCurrentlyDownloadingCount(), currentlyDownloadingCount =>
        {
            if (currentlyDownloadingCount.Key == _projectId)
            {
                CurrentlyDownloadingCount = currentlyDownloadingCount.Value;
            }
        });
    }

    /// <summary>
    /// LoadContext must come first, because every visibility flag reads the project, the trial
    /// state and the licensed modules. WorkflowVisible must be set before LoadWorkflowTypes, since
    /// GetWorkflowTypes returns an empty list while it is false.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();

        await LoadContext();

        // An entry is shown when the user has access or the pro badge applies, so users without
        // access still see it as an upsell. It also requires device and feature support.
        DailyReportsVisible = (HasDailyReportsAccess || IsDailyReportsProBadgeVisible) && await _deviceInfo.SupportsDailyReports(_featureService);
        WorkflowVisible = (HasWorkflowsAccess || IsWorkflowsProBadgeVisible) && await _deviceInfo.SupportsWorkflows(_featureService);
        _customFormsShowLocal = await _featureService.IsFeatureEnabled(FeatureFlags.CustomFormsLocal).SafeOrDefault(false);
        CustomFormsVisible = (HasCustomFormsAccess || IsCustomFormsProBadgeVisible) && await _customFormService.IsCustomFormsEnabled();
        PlanVisible = (HasPlanAccess || IsPlanProBadgeVisible) && await _featureService.IsFeatureEnabled(FeatureFlags.Plan).SafeOrDefault(false);
        await LoadWorkflowTypes();

        await RaisePropertyChanged(nameof(DailyReportsVisible));
        await RaisePropertyChanged(nameof(WorkflowVisible));
        await RaisePropertyChanged(nameof(CustomFormsVisible));
        await RaisePropertyChanged(nameof(PlanVisible));
    }

    /// <summary>
    /// The workflows command takes the tapped WorkflowTypeItemViewModel as its parameter. Project
    /// settings and the agent open synchronously.
    /// </summary>
    protected override void InitCommands()
    {
        base.InitCommands();

        ToggleNavigationMenuCommand = CommandFactory.CreateAsyncCommand(ToggleNavigationMenu);
        DocumentsCommand = CommandFactory.CreateAsyncCommand(DocumentsClicked);
        RecentlyViewedCommand = CommandFactory.CreateAsyncCommand(RecentsClicked);
        FavoritesCommand = CommandFactory.CreateAsyncCommand(FavoritesClicked);
        OfflineCommand = CommandFactory.CreateAsyncCommand(OfflineClicked);
        DailyReportsCommand = CommandFactory.CreateAsyncCommand(DailyReportsClicked);
        WorkflowsCommand = CommandFactory.CreateAsyncCommand<WorkflowTypeItemViewModel>(WorkflowClicked);
        ProjectSettingsCommand = CommandFactory.CreateCommand(ProjectSettingsClicked);
        OpenStackAgentCommand = CommandFactory.CreateCommand(OpenStackAgent);
        CustomFormsCommand = CommandFactory.CreateAsyncCommand(CustomFormsClicked);
        PlanCommand = CommandFactory.CreateAsyncCommand(PlanClicked);
    }

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);

        // Another side view announcing that it opened hides this menu. Messages from any
        // NavigationMenuViewModel are ignored, so the message this menu publishes while toggling
        // does not close it again.
        _messageSubscription.Disposable = _messenger.Subscribe<CloseSideViewsMessage>(msg =>
        {
            if (msg.Sender is not NavigationMenuViewModel)
            {
                NavigationMenuVisible = false;
            }
        });
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        // Drops the subscription so a hidden menu no longer reacts to side-view messages.
        CleanupMessageSubscriptions();
    }

    async Task LoadContext()
    {
        // Dereferences CallingViewModel, so the hosting screen must already be assigned.
        _projectId = CallingViewModel.ProjectId;
        _project = await _projectService.GetSimpleProject(_projectId);

        await RaisePropertyChanged(nameof(ProjectName));
        await RaisePropertyChanged(nameof(HasDailyReportsRoleAccess));
        await RaisePropertyChanged(nameof(HasWorkflowsRoleAccess));

        // Without an organization, HasTrialAccount keeps its false default.
        if (_project.OrganizationId != null)
        {
            var org = await _organizationService.GetOrganization(_project.OrganizationId.Value);
            HasTrialAccount = org.IsTrial;
        }

        // Guid.Empty stands in for a missing organization. The last argument is true only when
        // hosted by a folder screen that has a folder id.
        _licensedModules =
            await _projectService.GetLicensedModules(_projectId, _project.OrganizationId ?? Guid.Empty,
                GetFolderId() != null);
        // Unlike the flags read in Initialize, this lookup has no fallback, so a failure
        // propagates out of Initialize.
        _isStackAgentFeatureEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.StackAgent);

        await RaisePropertyChanged(nameof(HasDailyReportsProLicense));
        await RaisePropertyChanged(nameof(IsDailyReportsProBadgeVisible));
        await RaisePropertyChanged(nameof(HasDailyReportsEnabled));
        await RaisePropertyChanged(nameof(HasDailyReportsAccess));
        await RaisePropertyChanged(nameof(DailyReportsVisible));
        await RaisePropertyChanged(nameof(HasWorkflowsProLicense));
        await RaisePropertyChanged(nameof(HasWorkflowsEnabled));
        await RaisePropertyChanged(nameof(HasWorkflowsAccess));
        await RaisePropertyChanged(nameof(IsWorkflowsProBadgeVisible));
        await RaisePropertyChanged(nameof(WorkflowVisible));
        await RaisePropertyChanged(nameof(HasCustomFormsAccess));
        await RaisePropertyChanged(nameof(IsCustomFormsProBadgeVisible));
        await RaisePropertyChanged(nameof(HasPlanAccess));
        await RaisePropertyChanged(nameof(IsPlanProBadgeVisible));
        await RaisePropertyChanged(nameof(HasStackAgent));
    }

    /// <summary>
    /// Runs from Initialize and on each menu opening. A non-empty cached list is shown as is,
    /// otherwise the stored types are read. Either way a background server sync then refreshes the
    /// list.
    /// </summary>
    async Task LoadWorkflowTypes()
    {
        if (!await _deviceInfo.SupportsWorkflows(_featureService))
        {
            return;
        }

        if (WorkflowTypes is not { Length: > 0 })
        {
            WorkflowTypes = await GetWorkflowTypes();
        }

        // Not awaited, so the menu opens with the current list and WorkflowTypes is replaced when
        // the sync completes.
        Task.Run(SyncWorkflowTypes).FireAndForget();
    }

    async Task SyncWorkflowTypes()
    {
        await _workflowService.SyncDownWorkflowTypes(_projectId);

        WorkflowTypes = await GetWorkflowTypes();
    }

    /// <summary>
    /// Returns a list of <see cref="WorkflowType" /> hvor
    ///     - Sorteret på oprettelsesdato
    /// </summary>
    private async Task<WorkflowTypeItemViewModel[]> GetWorkflowTypes()
    {
        // HasWorkflowMenuButton is still notified here, since its result depends on
        // WorkflowVisible.
        if (!WorkflowVisible)
        {
            await RaisePropertyChanged(nameof(HasWorkflowMenuButton));

            return [];
        }

        var types = await _workflowService.GetTypes(_projectId);
        // Disabled types are dropped and the rest are ordered by creation date, oldest first. Each
        // item gets an identifier with spaces replaced by underscores, e.g. "Site Diary" becomes
        // "workflowType_Site_Diary".
        var wfTypes = types.Safe().Where(t => !t.IsDisabled).Select(t =>
                new WorkflowTypeItemViewModel(t, HasTrialAccount, WorkflowsBadgeText,
                    "workflowType_" + t.NameSingular.Replace(" ", "_")))
            .OrderBy(item => item.WorkflowType.DateCreated).ToArray();

        // Read-only types count as pre-seeded, so this keeps only the enabled types the
        // organization created.
        var nonPreSeededWfTypes =
            types.Safe().Where(t => !t.IsReadOnly && !t.IsDisabled).ToArray();

        // Example: a trial account with workflows enabled and only read-only types gets those
        // items plus an ad item. This branch returns before HasWorkflowsAvailable and the
        // selection are updated.
        if (nonPreSeededWfTypes.Length == 0 && CheckHasWorkflowMenuButton())
        {
            var item = new WorkflowTypeItemViewModel(new WorkflowType
            {
                NamePlural = Localize("navigationmenu_workflows"),
                Type = ProjectWorkflowHardType.Undefined,
            }, true, WorkflowsBadgeText, "workflowType_Ad")
            {
                IsAd = true,
            };

            var allItemsWithProBadge = wfTypes.Concat(new[] { item }.AsEnumerable()).ToArray();

            return allItemsWithProBadge;
        }

        // The setter also notifies HasWorkflowMenuButton, whose last rule reads this value.
        HasWorkflowsAvailable = wfTypes.Any();

        // Highlights the item for the workflow type the hosting screen is showing; others are
        // cleared.
        if (CallingViewModel.WorkflowTypeId != null)
        {
            foreach (var type in wfTypes.Safe())
            {
                type.IsSelected = type.Id == CallingViewModel.WorkflowTypeId;
            }
        }

        return wfTypes;
    }

    /// <summary>
    /// Rules are checked in order: no modules loaded gives false, trial with workflows enabled
    /// gives true, and non-trial without the organization license gives true. Otherwise it is true
    /// only when workflows are visible but no enabled type exists. Example: non-trial, licensed,
    /// visible, none available gives true.
    /// </summary>
    private bool CheckHasWorkflowMenuButton()
    {
        // If licensedModules is null, it hasn't been initialized. It'll never be null at the point of definition
        if (_licensedModules == null)
        {
            return false;
        }
        // If user has free account we should see "get access today menu button" if they do not have access to WF
        // (org account gives access to WFs)
        
        if (HasTrialAccount && HasWorkflowsEnabled)
        {
            return true;
        }

        if (!HasTrialAccount && !HasWorkflowsProLicense)
        {
            return true;
        }

        if (WorkflowVisible && !HasWorkflowsAvailable)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only folder screens carry a folder id; every other host yields null.
    /// </summary>
    private Guid? GetFolderId()
    {
        if (CallingViewModel is FolderViewModel folderViewModel)
        {
            return folderViewModel.FolderId;
        }

        return null;
    }

    private void CleanupMessageSubscriptions()
    {
        _messageSubscription.Disposable?.Dispose();
    }

    /// <summary>
    /// The warning is awaited before navigating, so the user dismisses it first. Navigation clears
    /// the stack back to HomeViewModel and passes the project id and the recently-viewed flag as
    /// parameters.
    /// </summary>
    private async Task ShowSlowWarningAndNavigateTo<TViewModel>(bool showRecentlyViewed = false)
        where TViewModel : BaseViewModel
    {
        // Hide warning for online users
        // Warn if currently viewing in offline view
        // We do not do complex greyout logic for files not available offline, a warning is good enough
        if ((CallingViewModel is OfflineItemsViewModel) && typeof(TViewModel) != typeof(OfflineItemsViewModel) &&
            CurrentlyDownloadingCount > 0)
        {
            await _asyncAlert.ShowSystem(Localize("navigationmenu_warn_slow_application_title"),
                Localize("navigationmenu_warn_slow_application_message"), Localize("ok"));
        }

        this.ShowViewModelAndClearTop<TViewModel>(typeof(HomeViewModel),
            new { projectId = _projectId, showRecentlyViewed });
    }


    /// <summary>
    /// Same warning rule as ShowSlowWarningAndNavigateTo, but passes the workflow type id instead
    /// of the recently-viewed flag.
    /// </summary>
    private async Task ShowSlowWarningAndNavigateToWorkflow<TViewModel>(Guid workflowTypeId)
        where TViewModel : BaseViewModel
    {
        // Hide warning for online users
        // Warn if currently viewing in offline view
        // We do not do complex greyout logic for files not available offline, a warning is good enough
        if ((CallingViewModel is OfflineItemsViewModel) && typeof(TViewModel) != typeof(OfflineItemsViewModel) &&
            CurrentlyDownloadingCount > 0)
        {
            await _asyncAlert.ShowSystem(Localize("navigationmenu_warn_slow_application_title"),
                Localize("navigationmenu_warn_slow_application_message"), Localize("ok"));
        }

        this.ShowViewModelAndClearTop<TViewModel>(typeof(HomeViewModel),
            new { projectId = _projectId, workflowTypeId });
    }

    async Task ToggleNavigationMenu()
    {
        // Publishing first closes other side views before this one changes state.
        _messenger.Publish(new CloseSideViewsMessage(this));
        NavigationMenuVisible = !NavigationMenuVisible;

        if (NavigationMenuVisible)
        {
            // Refreshes workflow types each time the menu opens, not when it closes.
            await LoadWorkflowTypes();
        }

        if (NavigationMenuVisible && !_pendoGuideShown)
        {
            _pendoGuideShown = true;
            // Resolved from the container on demand; the event is tracked without awaiting, on the
            // first opening only.
            var pendoAnalyticsService = Mvx.IoCProvider.Resolve<IAnalyticsService>();
            pendoAnalyticsService.TrackEvent("onboarding_daily_reports").FireAndForget();
        }
    }

    async Task DocumentsClicked() =>
        await ShowSlowWarningAndNavigateTo<FolderViewModel>();

    async Task RecentsClicked()
    {
        // On Android the menu closes and a message asks the host to show recently viewed items
        // instead of navigating.
        if (_deviceInfo.IsAndroid())
        {
            NavigationMenuVisible = false;
            _messenger.Publish(new OpenRecentlyViewedMessage(this));
            return;
        }

        // Daily reports screens have no recent-documents panel, so this goes to the folder screen
        // with recently viewed requested. Other hosts are assumed to be BaseBrowseViewModel and
        // have their panel toggled.
        if (CallingViewModel is DailyReportsViewModel)
        {
            await ShowSlowWarningAndNavigateTo<FolderViewModel>(true);
        }
        else
        {
            // Hack to close sideview. All sideviews are baseviewmodels and require subscription etc to close,
            // which is quite a bit of overhead. This approach is much simpler
            ((_callingViewModel as BaseBrowseViewModel)!).RecentDocumentsViewModel.ToggleRecentlyViewed.ExecuteIfPossible();
        }
    }

    async Task FavoritesClicked() =>
        await ShowSlowWarningAndNavigateTo<FavoritesViewModel>();

    async Task OfflineClicked() =>
        await ShowSlowWarningAndNavigateTo<OfflineItemsViewModel>();

    async Task PlanClicked()
    {
        // With access the plan opens. With only the badge the upsell screen opens. Otherwise the
        // tap does nothing.
        if (HasPlanAccess)
        {
            await ShowSlowWarningAndNavigateTo<PlanViewModel>();
        }
        else if (IsPlanProBadgeVisible)
        {
            await ShowSlowWarningAndNavigateTo<PlanProAdViewModel>();
        }
    }

    async Task DailyReportsClicked()
    {
        // Without access the upsell screen opens, whether or not the badge is visible.
        if (HasDailyReportsAccess && _deviceInfo.IsWPF())
        {
            // On the desktop, Daily Reports opens as a dedicated list view.
            await ShowSlowWarningAndNavigateTo<DailyReportListViewModel>();
        }
        else if (HasDailyReportsAccess)
        {
            await ShowSlowWarningAndNavigateTo<DailyReportsViewModel>();
        }
        else
        {
            await ShowSlowWarningAndNavigateTo<DailyReportsProAdViewModel>();
        }
    }

    async Task WorkflowClicked(WorkflowTypeItemViewModel workflowType)
    {
        // Ad menu button
        if (workflowType.IsAd)
        {
            await ShowSlowWarningAndNavigateTo<WorkflowsProAdViewModel>();
            return;
        }

        if (HasWorkflowsAccess)
        {
            await ShowSlowWarningAndNavigateToWorkflow<WorkflowsViewModel>(workflowType.Id);
        }
    }

    void OpenStackAgent()
    {
        // Opens the agent without a slow warning and without clearing the navigation stack.
        ShowViewModel<AgentViewModel, AgentNavModel>(new AgentNavModel { ProjectId = _projectId });
    }

    void ProjectSettingsClicked()
    {
        // Due to the ProjectSettingsView being a side view it needs to be pushed back because
        // its no longer use in any of the views left on the stack.
        NavigationService.Navigate<ProjectSettingsViewModel>();
    }

    async Task CustomFormsClicked()
    {
        // Without access the upsell screen opens. With access the local flag picks the selection
        // screen, behind the slow warning, or the online form view, which receives the project id.
        if (!HasCustomFormsAccess)
        {
            await ShowSlowWarningAndNavigateTo<CustomFormsProAdViewModel>();
        }
        else
        {
            if (_customFormsShowLocal)
            {
                await ShowSlowWarningAndNavigateTo<CustomFormSelectionViewModel>();
            }
            else
            {
                // No need for a warning for online mode
                ShowViewModel<CustomFormViewModel, Guid>(_projectId);
            }
        }
    }
}
