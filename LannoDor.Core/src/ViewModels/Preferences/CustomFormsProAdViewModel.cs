/*
 * Shows the custom forms upgrade page for a project, with actions that depend on whether the user
 * owns the project and a badge that depends on the organization's trial status and license.
 * Initialize loads the project, then the organization, when there is one, and then the licensed
 * modules. Property change notices go out once each value is in place. The commands either place a
 * support call or open the web app.
 */
using System.Windows.Input;
using Models.Navigation;
using LannoDor.Client.Entities;
using LannoDor.Core.Bundles;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.Services;
using ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Preferences;

public class CustomFormsProAdViewModel(
	IProjectBrowseService projectBrowseService,
	IOrganizationService organizationService,
	ApplicationService applicationService,
	IResourceService resourceService,
	IProjectService projectService) : BaseBrowseViewModel(projectBrowseService)
{
	private readonly IOrganizationService _organizationService = organizationService;
	private readonly ApplicationService _applicationService = applicationService;
	private readonly IResourceService _resourceService = resourceService;
	private readonly IProjectService _projectService = projectService;
	private LicensedModules _licensedModules;
	private Project _project;

	public ICommand CallCommand { get; private set; }
	public ICommand LiveChatCommand { get; private set; }

	/// <summary>
	/// Both owner flags are false until LoadContext has loaded the project, so neither action shows
	/// before then.
	/// </summary>
	public bool ShouldShowOwnerAction => _project != null && _project.ProjectRole == ProjectRole.Owner;

	public bool ShouldShowNonOwnerAction => _project != null && _project.ProjectRole != ProjectRole.Owner;

	private bool HasTrialAccount { get; set; }

	private bool HasCustomFormsProLicense => _licensedModules?.OrganizationCustomForms ?? false;
	
	/// <summary>
	/// Before the licenses load, _licensedModules is null and counts as unlicensed, so the badge
	/// starts out visible.
	/// </summary>
	public bool IsCustomFormsProBadgeVisible => HasTrialAccount || !HasCustomFormsProLicense;
	public string CustomFormsAdBackground => Localize(AppStrings.Custom_forms_ad_bg);
	public string SetupCustomFormsText => Localize(AppStrings.Custom_forms_non_admin_call_upgrade_to_pro);

	public override void Prepare(LegacyNavigationModel parameter)
	{
		// The project id comes from the legacy navigation model's "projectId" entry, converted
		// with SafeToGuid.
		ProjectId = parameter.Get("projectId", p => p.SafeToGuid());
	}

	public override async Task Initialize()
	{
		await base.Initialize();
		await LoadContext();
	}

	private async Task LoadContext()
	{
		_project = await _projectService.GetSimpleProject(ProjectId);
		await RaisePropertyChanged(nameof(ShouldShowOwnerAction));
		await RaisePropertyChanged(nameof(ShouldShowNonOwnerAction));

		// Projects without an organization leave HasTrialAccount false.
		if (_project.OrganizationId.HasValue)
		{
			var org = await _organizationService.GetOrganization(_project.OrganizationId.Value);
			HasTrialAccount = org.IsTrial;
		}

		// Without an organization, Guid.Empty is passed as the organization id for the license
		// lookup.
		_licensedModules = await _projectService.GetLicensedModules(ProjectId, _project.OrganizationId ?? Guid.Empty);
		await RaisePropertyChanged(nameof(IsCustomFormsProBadgeVisible));
	}

	protected override void InitCommands()
	{
		base.InitCommands();

		CallCommand = CommandFactory.CreateAsyncCommand(CallSupport);
		LiveChatCommand = CommandFactory.CreateAsyncCommand(LiveChat);
	}
	
	private async Task CallSupport()
	{
		// The call goes through the Safe extension, like the other calls in these preferences
		// screens.
		await _applicationService.Call("15555550123")
			.Safe();
	}

	private async Task LiveChat()
	{
		var webAppBaseUrl = await _resourceService.GetWebAppBaseUrl();
		// Opens the web app's base address, as returned by the resource service, on the device.
		DeviceInfo.OpenUrl(webAppBaseUrl);
	}
}
