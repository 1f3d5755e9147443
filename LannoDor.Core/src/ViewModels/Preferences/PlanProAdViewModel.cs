using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Preferences
{
    /// <summary>
    /// Reusable view model for displaying Plan Pro advertisement
    /// Orchestrates call upgrade to LannoDor Pro functionality
    /// </summary>
    public class PlanProAdViewModel : BaseBrowseViewModel
    {
        private readonly IOrganizationService _organizationService;
        private readonly ApplicationService _applicationService;
        private readonly IResourceService _resourceService;
        private readonly IProjectService _projectService;

        public System.Windows.Input.ICommand CallCommand { get; private set; }
        public System.Windows.Input.ICommand LiveChatCommand { get; private set; }

        /// <summary>
        /// Returns true if the view-model should show display plan is missing
        /// onwner/admin section
        /// Returns false if the view-model should show plan is missing
        /// frontline worker section
        /// </summary>
        public bool ShouldShowOwnerAction =>
            _project is not null &&
            _project.ProjectRole == Client.Entities.ProjectRole.OrganizationOwner;

        /// <summary>
        /// Complement of ShouldShowOwnerAction, but both are false until the project loads, so
        /// neither section shows before LoadContext finishes.
        /// </summary>
        public bool ShouldShowNonOwnerAction =>
            _project is not null &&
            _project.ProjectRole != Client.Entities.ProjectRole.OrganizationOwner;

        /// <summary>
        /// Determines if the organization has trial account
        /// </summary>
        private bool HasTrialAccount { get; set; }

        /// <summary>
        /// Determines if the project's organization has the Plan feature enabled.
        /// </summary>
        private bool HasSchedulerProLicense =>
            _licensedModules?.OrganizationScheduler ?? false;

        /// <summary>
        /// Indicates whether the Plan Pro badge should be displayed
        /// Displayed when organization has a trial account, or lacks the Plan Pro license
        /// </summary>
        public bool IsPlanProBadgeVisible => HasTrialAccount || !HasSchedulerProLicense;

        public string PlanAdBackground => Localize("plan_ad_bg");

        public string SetupPlanText => Localize("plan_non_admin_call_upgrade_to_pro");

        private Client.Entities.LicensedModules _licensedModules;

        // Cache the project for the role and org information
        private Client.Entities.Project _project;

        public PlanProAdViewModel(
            IProjectBrowseService projectBrowseService,
            IOrganizationService organizationService,
            ApplicationService applicationService,
            IResourceService resourceService,
            IProjectService projectService) : base(projectBrowseService)
        {
            _organizationService = organizationService;
            _applicationService = applicationService;
            _resourceService = resourceService;
            _projectService = projectService;
        }

        public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
        {
            ProjectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
        }

        public override async Task Initialize()
        {
            await base.Initialize();
            await LoadContext();
        }

        private async Task LoadContext()
        {
            // The project is fetched first because both the role-based sections and the
            // organization lookup below depend on it.
            _project = await _projectService.GetSimpleProject(ProjectId);
            // Raised right after the project arrives so the owner or non-owner section appears
            // without waiting for the organization and license calls.
            await RaisePropertyChanged(nameof(ShouldShowOwnerAction));
            await RaisePropertyChanged(nameof(ShouldShowNonOwnerAction));

            //load org
            if (_project.OrganizationId.HasValue)
            {
                var org = await _organizationService.GetOrganization(_project.OrganizationId.Value);
                HasTrialAccount = org.IsTrial;
            }

            // A project with no organization passes Guid.Empty as the organization id.
            _licensedModules = await _projectService.GetLicensedModules(ProjectId, _project.OrganizationId ?? Guid.Empty, true);
            // Until this point the missing license reads as false, so IsPlanProBadgeVisible is
            // true and the badge shows before the license is known.
            await RaisePropertyChanged(nameof(IsPlanProBadgeVisible));
        }

        protected override void InitCommands()
        {
            base.InitCommands();
            // Commands are built in InitCommands, so CallCommand and LiveChatCommand stay null
            // until the base class runs it.
            CallCommand = CommandFactory.CreateAsyncCommand(CallSupport);
            LiveChatCommand = CommandFactory.CreateAsyncCommand(LiveChat);
        }

        private async Task CallSupport()
        {
            // Safe wraps the call, so a failure to start the dialer does not reach the command.
            await _applicationService.Call("18005550123").Safe();
        }

        private async Task LiveChat()
        {
            var url = await _resourceService.GetWebAppBaseUrl();
            // Live chat opens the web app base URL in the device browser instead of an in-app
            // screen.
            DeviceInfo.OpenUrl(url);
        }
    }
}
