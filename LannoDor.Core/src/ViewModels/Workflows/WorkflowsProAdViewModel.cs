/*
 * Backs a promotional screen for the workflows module. Prepare reads the project id, then
 * Initialize loads the project, its organization when it has one, and its licensed modules. It
 * then raises change notifications so the bound computed properties re-evaluate. Trial status,
 * management permission and license together choose the badge text, the setup text and which
 * action is shown. Two commands dial support or open the web app.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using Models.Navigation;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Workflows
{
    public class WorkflowsProAdViewModel : BaseBrowseViewModel
    {
        private readonly IOrganizationService _organizationService;
        private readonly ApplicationService _applicationService;
        private readonly IResourceService _resourceService;
        private readonly IProjectService _projectService;
        
        private LicensedModules _licensedModules;
        private Project _project;

        public ICommand CallCommand { get; private set; }
        public ICommand LiveChatCommand { get; private set; }

        private bool CanManageProjects { get; set; }
        private bool HasTrialAccount { get; set; }
        /// <summary>
        /// Counts as unlicensed until the licensed modules have loaded.
        /// </summary>
        private bool HasWorkflowsProLicense => _licensedModules?.OrganizationWorkflow ?? false;
        /// <summary>
        /// True for trial accounts or whenever the workflows module is unlicensed, including before
        /// loading.
        /// </summary>
        private bool IsWorkflowsProBadgeVisible => HasTrialAccount || !HasWorkflowsProLicense;
        
        /// <summary>
        /// Hidden until the licensed modules load; after that it is shown for licensed projects, or
        /// whenever the user is not a non-trial manager. For example, a manager on a paid,
        /// unlicensed organization gets false.
        /// </summary>
        public bool ShouldShowNonOwnerAction => _licensedModules != null && (!(CanManageProjects && !HasTrialAccount) || HasWorkflowsProLicense);
        /// <summary>
        /// True only for an unlicensed, non-trial manager, so once loading finishes exactly one of
        /// the two actions is true.
        /// </summary>
        public bool ShouldShowOwnerAction => _licensedModules != null && CanManageProjects && !HasTrialAccount && !HasWorkflowsProLicense;

        public string WorkflowsBadgeText => IsWorkflowsProBadgeVisible ? Localize("pro") : Localize("new_text");
        public string WorkflowAdBackground => Localize("workflow_ad_bg");
        public string SetupWorkflowText
        {
            get
            {
                // The checks run in order: trial or license picks between the non-admin and admin
                // setup texts, and without either, everyone gets the upgrade text.
                if (!CanManageProjects && (HasTrialAccount || HasWorkflowsProLicense))
                {
                    return Localize("workflow_non_admin_your_admin_can_setup");
                }
                else if (CanManageProjects && (HasTrialAccount || HasWorkflowsProLicense))
                {
                    return Localize("workflow_admin_setup_today");
                }
                else return Localize("workflow_non_admin_call_upgrade_to_pro");
            }
        }

        public WorkflowsProAdViewModel(IProjectBrowseService projectBrowseService,
                                IOrganizationService organizationService,
                                ApplicationService applicationService,
                                IResourceService resourceService, IProjectService projectService) : base(projectBrowseService)
        {
            _organizationService = organizationService;
            _applicationService = applicationService;
            _resourceService = resourceService;
            _projectService = projectService;
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // The project id comes from the navigation parameter named projectId and is converted
            // by SafeToGuid.
            ProjectId = parameter.Get("projectId", (p) => p.SafeToGuid());
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            await LoadContext();
        }

        private async Task LoadContext()
        {
            _project = await _projectService.GetSimpleProject(ProjectId);

            // Without an organization, the trial and management flags keep their false defaults.
            if (_project.OrganizationId != null)
            {
                var org = await _organizationService.GetOrganization(_project.OrganizationId.Value);
                HasTrialAccount = org.IsTrial;
                CanManageProjects = org.CanManageProjects;

                await RaisePropertyChanged(nameof(HasTrialAccount));
                await RaisePropertyChanged(nameof(CanManageProjects));
            }

            // Fetched after the organization lookup; when there is no organization, the default
            // Guid is passed as its id.
            _licensedModules = await _projectService.GetLicensedModules(ProjectId, _project.OrganizationId ?? default, true);

            // The computed properties have no setters that notify, so each one is raised here once
            // the data it reads has changed.
            await RaisePropertyChanged(nameof(HasWorkflowsProLicense));
            await RaisePropertyChanged(nameof(IsWorkflowsProBadgeVisible));
            await RaisePropertyChanged(nameof(ShouldShowNonOwnerAction));
            await RaisePropertyChanged(nameof(ShouldShowOwnerAction));
            await RaisePropertyChanged(nameof(WorkflowsBadgeText));
            await RaisePropertyChanged(nameof(SetupWorkflowText));
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            CallCommand = CommandFactory.CreateAsyncCommand(CallSupport);
            LiveChatCommand = CommandFactory.CreateAsyncCommand(LiveChat);
        }

        private async Task CallSupport()
        {
            await _applicationService.Call("18885550100").Safe();
        }

        private async Task LiveChat()
        {
            // Opens the web app base URL supplied by the resource service.
            DeviceInfo.OpenUrl(await _resourceService.GetWebAppBaseUrl());
        }
    }
}
