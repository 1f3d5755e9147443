/*
 * Backs a custom forms page whose commands call the forms plugin directly with a typed username,
 * form id or submission GUID, and write each call's text result into Status. Initialize reads the
 * project's organization and two feature flags to decide which sections show and what the first
 * status line says. Each command's can-execute check depends on the input fields and on the
 * organization, so every change to an input field re-evaluates them through
 * RaiseSyncCanExecuteChanged. Sync mints an organization token before handing it to the plugin.
 */
using System.Windows.Input;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Preferences;

public class CustomFormViewModel(ICustomFormsService customFormsService, ICustomFormService customFormService, IProjectService projectService, IFeatureService featureService, ILoggerFactory loggerFactory) : BaseViewModel<Guid>
{
	private readonly ICustomFormsService _customFormsService = customFormsService;
	private readonly ICustomFormService _customFormService = customFormService;
	private readonly IProjectService _projectService = projectService;
	private readonly IFeatureService _featureService = featureService;
	private readonly ILogger _logger = loggerFactory.GetLogger<CustomFormViewModel>();
	
	private Guid _projectId;
	private Guid? _organizationId;
	private string _username;
	private string _formId;
	private string _submissionGuid;
	/// <summary>
	/// Initialize replaces this default once the flags are known.
	/// </summary>
	private string _status = "Ready.";

	/// <summary>
	/// The project id is only stored here, and Initialize uses it to find the organization.
	/// </summary>
	public override void Prepare(Guid projectId) => _projectId = projectId;

	public string Title => Localize(Bundles.AppStrings.Menu_item_custom_forms);

	public bool ShowOldWay { get; private set; }
	public bool ShowSync { get; private set; }

	public ICommand LoadSdkCommand { get; private set; }
	public ICommand SyncCommand { get; private set; }
	public ICommand GetFormsCommand { get; private set; }
	public ICommand ShowFormByIdCommand { get; private set; }
	public ICommand ShowSubmissionCommand { get; private set; }
	public ICommand DeleteSubmissionCommand { get; private set; }
	public ICommand ClearDataCommand { get; private set; }

	public string Username
	{
		get => _username;
		set
		{
			if (SetProperty(ref _username, value))
			{
				RaiseSyncCanExecuteChanged();
			}
		}
	}

	public string FormId
	{
		get => _formId;
		set
		{
			if (SetProperty(ref _formId, value))
			{
				RaiseSyncCanExecuteChanged();
			}
		}
	}

	public string SubmissionGuid
	{
		get => _submissionGuid;
		set
		{
			if (SetProperty(ref _submissionGuid, value))
			{
				RaiseSyncCanExecuteChanged();
			}
		}
	}

	/// <summary>
	/// Every result the page shows. It is also written to the app logger.
	/// </summary>
	public string Status
	{
		get => _status;
		set
		{
			if (SetProperty(ref _status, value))
			{
				// Logging happens inside the SetProperty check, so setting the same text twice
				// logs it only once.
				_logger.Warn("Custom Forms: " + value);
			}
		}
	}

	protected override void InitCommands()
	{
		base.InitCommands();

		LoadSdkCommand = CommandFactory.CreateAsyncCommand(async () => { Status = await _customFormsService.Probe(); });
		SyncCommand = CommandFactory.CreateAsyncCommand(async () =>
		{
			// The interim text is shown, and logged, before the long call starts, and the result
			// then replaces it.
			Status = "Syncing...";
			Status = await Sync();
		}, () => HasUsername && _organizationId.HasValue);
		GetFormsCommand = CommandFactory.CreateAsyncCommand(async () => { Status = await _customFormsService.GetFormsAndSubmissions(Username); }, () => HasUsername);
		ShowFormByIdCommand = CommandFactory.CreateAsyncCommand(async () =>
		{
			Status = "Launching form...";
			Status = await _customFormsService.ShowFormById(Username, ParsedFormId);
		}, () => HasUsername && ParsedFormId > 0);
		ShowSubmissionCommand = CommandFactory.CreateAsyncCommand(async () =>
		{
			Status = "Resuming submission...";
			Status = await _customFormsService.ShowSubmission(Username, SubmissionGuid);
		}, () => HasUsername && HasGuid);
		DeleteSubmissionCommand = CommandFactory.CreateAsyncCommand(async () => { Status = await _customFormsService.DeleteSubmission(Username, SubmissionGuid); }, () => HasUsername && HasGuid);
		ClearDataCommand = CommandFactory.CreateAsyncCommand(async () => { Status = await _customFormsService.ClearData(); });
	}

	public override async Task Initialize()
	{
		await base.Initialize();

		// Setting Username also re-raises the can-execute checks, but the organization is not
		// loaded yet at this point.
		Username = CurrentAccount?.Email;

		var project = await _projectService.GetSimpleProject(_projectId);
		_organizationId = project.OrganizationId;

		// A failing feature lookup counts as disabled instead of breaking the page.
		var oldWayEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.CustomFormsLocal).SafeOrDefault(false);
		var syncEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.CustomFormsSync).SafeOrDefault(false);
		ShowOldWay = oldWayEnabled && _customFormsService.IsSupported;
		ShowSync = syncEnabled && _customFormsService.SupportsSync;

		var statusParts = new List<string>();
		
		if (ShowOldWay)
		{
			statusParts.Add("No form selected. Use the selection screen instead.");
		}

		if (ShowSync)
		{
			// _organizationId is a plain field and not a bound property, so the commands are
			// re-evaluated here now that it is known.
			statusParts.Add(_organizationId.HasValue ? "Ready to sync." : "No organization for this project.");
			RaiseSyncCanExecuteChanged();
		}

		// With both sections shown and an organization present, the status reads "No form
		// selected. Use the selection screen instead. Ready to sync."; with neither section shown
		// it is "Ready.".
		Status = statusParts.Count > 0 ? string.Join(" ", statusParts) : "Ready.";
		
		// ShowOldWay and ShowSync have private auto setters that raise nothing, so the view is
		// told about them here, after both are final.
		await RaisePropertyChanged(nameof(ShowOldWay));
		await RaisePropertyChanged(nameof(ShowSync));
	}

	/// <summary>
	/// Mints a token for the current organization and hands it to the plugin to sync.
	/// </summary>
	private async Task<string> Sync()
	{
		var tokenResult = await _customFormService.MintToken(_organizationId!.Value);
		// On failure the token error text becomes the status, and the plugin is never called.
		if (!tokenResult.IsSuccessful)
		{
			tokenResult.LogException();
			return "Could not get a forms token: " + tokenResult.ErrorMessage;
		}

		return await _customFormsService.Sync(Username, tokenResult.Payload.AccessToken);
	}

	private bool HasUsername => !string.IsNullOrWhiteSpace(Username);

	private bool HasGuid => !string.IsNullOrWhiteSpace(SubmissionGuid);

	/// <summary>
	/// Parses with the current culture, so culture-specific digit grouping may be accepted or
	/// rejected depending on the device settings.
	/// </summary>
	private int ParsedFormId => int.TryParse(FormId, out var id) ? id : 0;

	/// <summary>
	/// Each command is cast to the MvvmCross async command type; a command built as another type is
	/// skipped by the null-conditional call.
	/// </summary>
	private void RaiseSyncCanExecuteChanged()
	{
		(SyncCommand as MvvmCross.Commands.MvxAsyncCommand)?.RaiseCanExecuteChanged();
		(GetFormsCommand as MvvmCross.Commands.MvxAsyncCommand)?.RaiseCanExecuteChanged();
		(ShowFormByIdCommand as MvvmCross.Commands.MvxAsyncCommand)?.RaiseCanExecuteChanged();
		(ShowSubmissionCommand as MvvmCross.Commands.MvxAsyncCommand)?.RaiseCanExecuteChanged();
		(DeleteSubmissionCommand as MvvmCross.Commands.MvxAsyncCommand)?.RaiseCanExecuteChanged();
	}
}
