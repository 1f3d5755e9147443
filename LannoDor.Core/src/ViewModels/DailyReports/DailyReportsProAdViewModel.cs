/*
 * Shows the daily-report upsell screen for one project and offers a support call or live chat.
 * Prepare must run first, because it sets ProjectId from the navigation parameters. Initialize
 * then loads the project, the organization's trial flag and the licensed modules in that order.
 * After each step it raises change notifications, so the owner or non-owner action and the badge
 * update as data arrives. Both commands are asynchronous and independent of the loaded state.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Database.Entities;
using LannoDor.Settings;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.DailyReports;

/// <summary>
/// Advertises the daily-report module and offers the owner or a non-owner a support call or live
/// chat.
/// </summary>
public class DailyReportsProAdViewModel : BaseBrowseViewModel
{
    private readonly IOrganizationService _organizationService;
    private readonly ApplicationService _applicationService;
    private readonly IResourceService _resourceService;
    private readonly IProjectService _projectService;
    /// <summary>
    /// Stays null until LoadContext reads the licenses, which leaves HasDailyReportsProLicense
    /// false and so keeps the badge visible until then.
    /// </summary>
    private LicensedModules? _licensedModules;
    /// <summary>
    /// Stays null until LoadContext finishes its first call, which keeps both action flags false.
    /// </summary>
    private Project? _project;

    public ICommand CallCommand { get; private set; } = null!;
    public ICommand LiveChatCommand { get; private set; } = null!;


    /// <summary>
    /// Both owner and non-owner actions stay hidden until the project has loaded.
    /// </summary>
    public bool ShouldShowOwnerAction => _project is not null && _project.ProjectRole == ProjectRole.Owner;
    public bool ShouldShowNonOwnerAction => _project is not null && _project.ProjectRole != ProjectRole.Owner;
    /// <summary>
    /// Private, but a change notification is still raised for it after the organization loads.
    /// </summary>
    private bool HasTrialAccount { get; set; }
    private bool HasDailyReportsProLicense => _licensedModules?.OrganizationDailyReport ?? false;

    /// <summary>
    /// The badge shows on trial organizations even when the module is licensed.
    /// </summary>
    public bool IsDailyReportsProBadgeVisible => HasTrialAccount || !HasDailyReportsProLicense;

    public string DailyReportsAdBackground => Localize("daily_reports_ad_bg");

    public string SetupDailyReportsText => Localize("daily_reports_non_admin_call_upgrade_to_pro");

    public DailyReportsProAdViewModel(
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

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Reads the "projectId" entry and converts it with SafeToGuid.
        ProjectId = parameter.Get<Guid>("projectId", p => p.SafeToGuid());
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        await LoadContext();
    }
    private async Task LoadContext()
    {
        _project = await _projectService.GetSimpleProject(ProjectId);
        // Raised right after the project loads, so the matching action appears before the
        // organization and license calls finish.
        await RaisePropertyChanged(nameof(ShouldShowOwnerAction));
        await RaisePropertyChanged(nameof(ShouldShowNonOwnerAction));

        // Projects without an organization keep HasTrialAccount false.
        if (_project.OrganizationId.HasValue)
        {
            // Only reached when the project has an organization; the organization supplies the
            // trial flag.
            var org = await _organizationService.GetOrganization(_project.OrganizationId.Value);
            HasTrialAccount = org.IsTrial;
            await RaisePropertyChanged(nameof(HasTrialAccount));
        }

        // Guid.Empty is passed when the project has no organization.
        _licensedModules = await _projectService.GetLicensedModules(ProjectId, _project.OrganizationId ?? Guid.Empty, true);
        await RaisePropertyChanged(nameof(HasDailyReportsProLicense));
        // The badge depends on both the trial flag and the license, so it is refreshed last, once
        // both are known.
        await RaisePropertyChanged(nameof(IsDailyReportsProBadgeVisible));
    }


    protected override void InitCommands()
    {
        base.InitCommands();
        CallCommand = CommandFactory.CreateAsyncCommand(CallSupport);
        LiveChatCommand = CommandFactory.CreateAsyncCommand(LiveChat);
    }

    private async Task CallSupport()
    {
        // Safe keeps a failed call from propagating out of the command.
        await _applicationService.Call("15555550100").Safe();
    }

    private async Task LiveChat()
    {
        // The web app base URL is fetched again on every tap and then opened.
        DeviceInfo.OpenUrl(await _resourceService.GetWebAppBaseUrl());
    }
}
