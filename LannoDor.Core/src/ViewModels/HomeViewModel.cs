/*
 * Drives the home screen's project list, trial banner, offline-survey banner and first-run
 * onboarding flags, and runs the startup work after login. Initialize starts Setup without
 * awaiting it. Setup applies migrations (only after a new login), checks biometric prompting,
 * loads the projects and processes a launch notification. On first appearance, the view waits on
 * the shared migration semaphore before it checks device integrity and registers for push
 * notifications. Every list update goes through UpdateProjectsList, which loads projects and
 * organizations together and hands them to SetProjects on the main thread, where they are
 * filtered, sorted, wrapped in ProjectViewModel instances and used to decide which onboarding to
 * show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using Sentry;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;
using LannoDor.Core.Models.Notifications;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Modals;
using LannoDor.Core.ViewModelsContext;
using LannoDor.Logging;
using LannoDor.Settings;
using Models.Navigation;
using LogLevel = LannoDor.Logging.LogLevel;
namespace LannoDor.Core.ViewModels
{
	public class HomeViewModel : BaseViewModel<bool>
	{
		private bool _isFromNewLogin;
		private readonly IOrganizationService _organizationService;
		private readonly IProjectService _projectService;
		private readonly IProjectSyncService _projectSyncService;
		private readonly IProjectBrowseService _projectBrowseService;
		private readonly IGlobalSyncService _globalSyncService;
		private readonly IDocumentDownloadService _documentDownloadService;
		private readonly IMigrationService _migrationService;
		private readonly IBiometricAuthenticationService _biometricService;
		private readonly IResourceService _resourceService;
		private readonly IPlatformNotificationService _platformNotificationService;
		private readonly INotificationService _notificationService;
		private readonly IContextManager _contextManager;
		private readonly IAsyncAlert _asyncAlert;
		private readonly IPhotoService _photoService;
		private readonly IFeatureService _featureService;
		private readonly IDeviceInfo _deviceInfo;
		private readonly IDeviceIntegrityService _deviceIntegrityService;

		private MvxWeakEventSubscription<IPlatformNotificationService, LannoDor.Core.Models.Notifications.RegistrationInfo>? _notificationRegisteredSubscription;
		private MvxWeakEventSubscription<IPlatformNotificationService, string>? _notificationRegistrationFailedSubscription;
		private bool _showOwnerOnboarding;
		private bool _showOnboarding;

		public bool ShowOwnerOnboarding
		{
			get => _showOwnerOnboarding;
			set => SetProperty(ref _showOwnerOnboarding, value);
		}

		/// <summary>
		/// Sort keys for SetProjects. Name is the default value of the backing field, so a new
		/// instance sorts by name until an order command changes it.
		/// </summary>
		public enum OrderedBy
		{
			Name,
			Role,
			Organization,
			LastUpdate,
			Code
		}
		public bool ShowCollaboratorOnboarding
		{
			get => _showOnboarding;
			set => SetProperty(ref _showOnboarding, value);
		}
		/// <summary>
		/// Computed from shared context state, so bindings learn of changes only when
		/// ShowOfflineSurveyBanner is raised explicitly, as InnerViewWillAppear and
		/// DismissOfflineSurveyBanner do.
		/// </summary>
		public bool ShowOfflineSurveyBanner => _contextManager.OfflineSurveyAvailable;

		/// <summary>
		/// Read from the sync service and raised by Refresh after each project-list sync.
		/// </summary>
		public bool IsInMaintenanceMode => _projectSyncService.IsMaintenanceMode;

		public HomeViewModel(
			IOrganizationService organizationService,
			IProjectService projectService,
			IProjectSyncService projectSyncService,
			IProjectBrowseService projectBrowseService,
			IGlobalSyncService globalSyncService,
			IDocumentDownloadService documentDownloadService,
			IMigrationService migrationService,
			IBiometricAuthenticationService biometricService,
			IResourceService resourceService,
			IPlatformNotificationService platformNotificationService,
			INotificationService notificationService,
			IContextManager contextManager,
			IAsyncAlert asyncAlert,
			IPhotoService photoService,
			IFeatureService featureService,
			IDeviceInfo deviceInfo,
			IDeviceIntegrityService deviceIntegrityService)
		{
			_organizationService = organizationService;
			_projectService = projectService;
			_projectSyncService = projectSyncService;
			_projectBrowseService = projectBrowseService;
			_globalSyncService = globalSyncService;
			_documentDownloadService = documentDownloadService;
			_migrationService = migrationService;
			_biometricService = biometricService;
			_resourceService = resourceService;
			_platformNotificationService = platformNotificationService;
			_notificationService = notificationService;
			_contextManager = contextManager;
			_asyncAlert = asyncAlert;
			_photoService = photoService;
			_featureService = featureService;
			_deviceInfo = deviceInfo;
			_deviceIntegrityService = deviceIntegrityService;
			// Rebuilds the list from local data whenever global sync reports project-structure
			// updates; false notifications are ignored.
			Observe(_globalSyncService.ObserveSyncHasProjectStructureUpdates(), isUpdated =>
			{
				if (isUpdated)
					UpdateProjectsList().FireAndForget();
			});
		}

		override public void Prepare(LegacyNavigationModel parameter)
		{
			// Legacy navigation entry point: the flag is read from the navigation data through
			// SafeToBool and decides whether Setup applies migrations.
			_isFromNewLogin = parameter.Get<bool>("isFromNewLogin", newLogin => newLogin.SafeToBool()!);
		}
		public override void Prepare (bool isFromNewLogin)
		{
			_isFromNewLogin = isFromNewLogin;
		}
		protected override void InitCommands()
		{
			base.InitCommands();

			UpgradeTrialCommand = CommandFactory.CreateAsyncCommand(NavigateToUpgradeTrial);
			MoreInfoCommand = CommandFactory.CreateCommand(NavigateToMoreInfo);
			OpenCreateProjectSiteCommand = CommandFactory.CreateCommand(OpenCreateProjectSite);
			OpenOfflineSurveyCommand = CommandFactory.CreateCommand(OpenOfflineSurvey);
			DismissOfflineSurveyBannerCommand = CommandFactory.CreateAsyncCommand(DismissOfflineSurveyBanner);
		}
		public override Task Initialize()
		{
			// Setup is not awaited, so Initialize returns at once. The migration semaphore, not
			// this task, is what later callers wait on.
			Setup().FireAndForget();
			return base.Initialize();
		}
		public override void ViewWillAppear(bool isFirstTime)
		{
			base.ViewWillAppear(isFirstTime);
			RefreshTrialBanner();
			// On first appearance, waiting for the semaphore and releasing it straight away blocks
			// until any running migration has finished. Only then do the integrity check and
			// notification registration run. The continuation may run off the UI thread, so the
			// final step is dispatched back to the main thread.
			if (isFirstTime)
				_migrationLock.WaitAsync().ContinueWith(async _ =>
				{
					_migrationLock.Release();
					await CheckDeviceIsCompromised();
					SetupForPlatformNotifications();
					await Dispatcher.ExecuteOnMainThreadAsync(() => InnerViewWillAppear(isFirstTime));
				}).FireAndForget();
			else
				InnerViewWillAppear(isFirstTime);
		}

		private void RefreshTrialBanner()
		{
			var trial = AccountService?.Account?.Trial;
			ShowTrialBanner = trial?.IsActive ?? false;

			if (ShowTrialBanner && trial!.TrialExpiration.HasValue)
			{
				// Compares calendar dates in UTC only. An expiration on the 10th seen on the 7th
				// gives 3, which uses the "days remaining" format. The 10th itself, or any later
				// day, gives 0 or less and shows the expired text.
				TrialDaysRemaining = (trial.TrialExpiration.Value.UtcDateTime.Date - DateTimeOffset.UtcNow.Date).Days;
				TrialDaysRemainingFormatted = TrialDaysRemaining <= 0
					? Localize("trial_banner_expired")
					: string.Format(Localize("trial_banner_days_remaining_format"), TrialDaysRemaining);
			}
		}

		private void SetupForPlatformNotifications()
		{
			// The subscriptions are kept in fields so that ViewDestroy can dispose them. Success
			// forwards the device token and channel to the backend without awaiting; failure is
			// only logged.
			_notificationRegisteredSubscription = _platformNotificationService.WeakSubscribe<IPlatformNotificationService, LannoDor.Core.Models.Notifications.RegistrationInfo>(nameof(_platformNotificationService.RegistrationSucceeded), (sender, info) =>
			{
				OnNotificationRegisteredOnDevice(info.Token, info.Channel).FireAndForget();
			});
			_notificationRegistrationFailedSubscription = _platformNotificationService.WeakSubscribe<IPlatformNotificationService, string>(nameof(_platformNotificationService.RegistrationFailed), (sender, error) =>
			{
				Logger.Log(LogLevel.Warn, $"APNS notifications registration failed ({error})");
			});

			// Handlers are attached before registration is requested, so a result raised during
			// this call is not missed.
			_platformNotificationService.RegisterForNotificationsOnDevice();
			_platformNotificationService.MarkNotificationsAsRead();
		}

		private async Task OnNotificationRegisteredOnDevice(string? token, NotificationChannel channel)
		{
			await _notificationService.RegisterForPlatformNotificationsOnBackend(token, channel);
		}

		public override void ViewDestroy(bool viewFinishing = true)
		{
			// Subscriptions and the child project view models are torn down only when the view is
			// really finishing, not on a transient destroy.
			if (viewFinishing)
			{
				_notificationRegisteredSubscription?.Dispose();
				_notificationRegistrationFailedSubscription?.Dispose();
				Projects?.ForEach(p => p?.ViewDestroy(viewFinishing));
			}

			base.ViewDestroy(viewFinishing);
		}

		private void InnerViewWillAppear(bool isFirstTime)
		{
			// Coming back to home clears any project and browse context left by a project screen.
			_projectBrowseService.ResetContext();
			_contextManager.ResetProjectContext();

			// On a return visit, the list is re-synced and rebuilt even if nothing changed. On the
			// first visit, Setup already loads the list, so only a manual global sync is
			// requested.
			if (!isFirstTime)
			{
				RaisePropertyChanged(nameof(ShowOfflineSurveyBanner)).FireAndForget();

				Refresh(onlyIfUpdated: false).FireAndForget();
			}
			else
				_globalSyncService.RequestManualSync(false, false);
		}

		/// <summary> Shows owner or collaborator onboarding if necessary, starts initial project synchronization, and applies migrations. </summary>
		private async Task Setup()
		{
			if (_isFromNewLogin)
			{
				// Migrations run only after a new login. They come first, so the lock is taken
				// before Initialize returns and the first appearance waits for them.
				await ApplyMigrationsIfAny();
			}

			var organizations = await _organizationService.GetOrganizations();
			// Relies on the role enum order: Manager and any role ranked above it count as admin.
			IsUserAdminOnAnyProject = organizations.Any(o => o.OrganizationRole >= OrganizationRole.Manager);

			// The biometric prompt is considered only when an account exists and the current
			// authorization server uses cookies; the service then decides whether to prompt.
			bool showBiometricConfirmation = AccountService.Account != null && _authorizationServerService.CurrentAuthorizationServer.UsesCookies;
			if (showBiometricConfirmation)
				showBiometricConfirmation = await _biometricService.BiometricLoginShouldPromptUser(AccountService.Account!);
			if (showBiometricConfirmation)
			{
				#pragma warning disable CS4014
				// The modal is not awaited, so loading projects continues while the prompt is
				// shown.
				ShowModalViewModel<BiometricPromptViewModel>(true);
				#pragma warning restore CS4014
			}

			await InitOfflineSurveyBanner();
			await UpdateProjectsList();
			await Refresh();

			// Launch notifications are handled only after the project list has been loaded and
			// synced, so a notification that targets a project can find it.
			Mvx.IoCProvider!.Resolve<INotificationService>().ProcessLaunchNotification();
			await _documentDownloadService.ValidateDownloadsAvailabilityOnDisk(AccountService.Account);
		}

		/// <summary>
		/// Checks whether ther device is compromised and inform the client about it
		/// </summary>
		private async Task CheckDeviceIsCompromised()
		{
			try
			{
				// When the device is flagged, a warning goes to Sentry and an alert is awaited.
				// Its single button closes the application through the device info service.
				if (_deviceIntegrityService.IsDeviceCompromised())
				{
					// Log to Sentry
					SentrySdk.CaptureMessage("Device integrity check failed: compromised device detected", scope =>
					{
						scope.Level = SentryLevel.Warning;
						scope.SetTag("platform", DeviceInfo.Platform.ToString());
					});

					// Show the alert and if the client decides to close the app, close the app
					await _asyncAlert.Show(
						Localize("device_compromised_title"),
						Localize("device_compromised_message"),
						Localize("close"),
						() => _deviceInfo.CloseApplication()
					);
				}
			}
			catch (Exception ex)
			{
				// If we're unable to check device integrity, log the error but don't block the user
				Logger.Log(LogLevel.Error, ex, "Device integrity check failed");
				// Any exception from the check is logged and reported but not rethrown, so the
				// home screen still appears.
				SentrySdk.CaptureException(ex);
			}
		}

		/// <summary>
		/// Binary semaphore shared by migrations, first appearance and HandleUnauthorized, so none
		/// of the latter two runs while migrations are in progress.
		/// </summary>
		private readonly SemaphoreSlim _migrationLock = new SemaphoreSlim(1, 1);

		private async Task ApplyMigrationsIfAny()
		{
			try
			{
				await _migrationLock.WaitAsync();
				// The migration call is wrapped with Safe, and the finally block releases the
				// semaphore when the wrapped call returns.
				await InnerApplyMigrationsIfAny().Safe("Unable to apply migrations");
			}
			finally
			{
				_migrationLock.Release();
			}
		}

		private async Task InnerApplyMigrationsIfAny()
		{
			Account? account = AccountService.Account;
			// Without a signed-in account there is nothing to migrate, and the semaphore is still
			// released by the caller.
			if (account == null)
			{
				return;
			}

			// Passes a factory so the migration service can show the "migration in progress"
			// indicator when it needs one.
			await _migrationService.ApplyMigrations(account, () => Progress(textKey: "migration_in_progress"));
		}

		protected override async Task HandleUnauthorized()
		{
			try
			{
				// Unauthorized handling, which may sign the user out, waits until migrations have
				// finished and holds the semaphore while it runs.
				await _migrationLock.WaitAsync();
				await base.HandleUnauthorized();
			}
			finally
			{
				_migrationLock.Release();
			}
		}

		private Task InitOfflineSurveyBanner()
		{
			return Task.CompletedTask;
		}

		// Sync and update the list if needed
		public async Task Refresh(bool onlyIfUpdated = true, bool forceSync = false)
		{
			// Will get all projects if needed
			if (forceSync)
			{
				await _projectSyncService.ResetSyncContexts();
				await _globalSyncService.ResetSyncContexts();
			}

			// SyncProjectList reports whether anything changed. With onlyIfUpdated true, an
			// unchanged list is not rebuilt.
			bool updated = await _projectSyncService.SyncProjectList();
			await RaisePropertyChanged(() => IsInMaintenanceMode);

			if (!onlyIfUpdated || updated)
			{
				await UpdateProjectsList();
			}
		}

		private async Task UpdateProjectsList(bool isSearching = false)
		{
			var getProjectsTask = _projectService.GetActiveProjects();
			var getOrganizationsTask = _organizationService.GetOrganizations();

			// Both reads run concurrently. ConfigureAwait(false) lets the continuation leave the
			// UI thread, which is why the results are applied through the dispatcher.
			await Task.WhenAll(getProjectsTask, getOrganizationsTask).ConfigureAwait(false);

			await Dispatcher.ExecuteOnMainThreadAsync(async () =>
			{
				// Both tasks have already completed here, so these awaits only unwrap results.
				// Safe on each guards the null case.
				var projects = (await getProjectsTask).Safe();
				var organizations = (await getOrganizationsTask);
				SetProjects(projects, organizations.Safe(), isSearching);
			});
		}

		private void SetProjects(IEnumerable<Project> projects, IEnumerable<Organization> organizations, bool isSearching = false)
		{
			// Filtering comes before sorting, so every ordering below applies only to projects
			// that match FilterText.
			projects = projects.FilterBySearchPatterns(FilterText);

			IOrderedEnumerable<Project> orderedProjects;
			switch (SelectedOrderedBy)
			{
				case OrderedBy.Role:
					// Every ordering except Name breaks ties by project name. Role and LastUpdate
					// sort descending, so higher roles and the most recent changes come first.
					orderedProjects = projects.OrderByDescending(x => x.ProjectRole).ThenBy(x => x.Name);
					break;
				case OrderedBy.Organization:
					// A project whose organization is not in the list gets a null name, which the
					// default string comparer sorts before every real name. SingleOrDefault throws
					// if two organizations share an Id.
					orderedProjects = projects.OrderBy(project => organizations.SingleOrDefault(x => x.Id == project.OrganizationId)?.Name).ThenBy(x => x.Name);
					break;
				case OrderedBy.LastUpdate:
					orderedProjects = projects.OrderByDescending(x => x.LastModified).ThenBy(x => x.Name);
					break;
				case OrderedBy.Code:
					orderedProjects = projects.OrderBy(x => x.ProjectCode).ThenBy(x => x.Name);
					break;
				default:
					orderedProjects = projects.OrderBy(x => x.Name);
					break;
			}

			// The new list is assigned before the old view models are destroyed, so bindings never
			// see a list of destroyed items.
			var previousProjects = _projects;
			Projects = orderedProjects.Safe()
				.Select(project => new ProjectViewModel(project, organizations.SingleOrDefault(x => x.Id == project.OrganizationId), _projectSyncService, _globalSyncService))
				.ToList();
			previousProjects?.ForEach(p => p?.ViewDestroy(true));

			// Onboarding flags are left alone while searching, because an empty search result
			// would otherwise look like an account with no projects.
			if (!isSearching)
			{
				bool isAdminOnAnyOrganization = organizations.Any(x => x.OrganizationRole >= OrganizationRole.Manager);
				// Owner onboarding shows for an admin whose projects are all demos or who has none
				// at all. Collaborator onboarding shows only for a non-admin with no projects. An
				// admin with one real project sees neither.
				bool hasOnlyDemoProjects = projects.None() || projects.All(p => p.IsDemo);
				ShowOwnerOnboarding = hasOnlyDemoProjects && isAdminOnAnyOrganization;
				ShowCollaboratorOnboarding = projects.None() && !isAdminOnAnyOrganization;
			}
		}

		public List<ProjectViewModel>? Projects
		{
			get
			{
				return _projects;
			}
			set
			{
				SetProperty(ref _projects, value);
			}
		}
		public OrderedBy SelectedOrderedBy
		{
			get { return _orderedBy; }
			private set
			{
				_orderedBy = value;
				RaisePropertyChanged(() => SelectedOrderedBy);
			}
		}

		private List<ProjectViewModel>? _projects;
		private OrderedBy _orderedBy;
		private string? _filterText;

		public string? FilterText
		{
			get { return _filterText; }
			set
			{
				SetProperty(ref _filterText, value);
				// Every change reloads the list. A non-empty value counts as searching, so the
				// onboarding flags are kept until the text is cleared.
				Filter(!String.IsNullOrEmpty(value)).FireAndForget();
			}
		}

		private async Task Filter(bool isSearching)
		{
			await UpdateProjectsList(isSearching);
		}

		/// <summary>
		/// A new command is built on every read, and its project parameter is ignored. It re-sorts
		/// the projects already shown rather than reloading them, so the current filter stays in
		/// effect. Organizations come only from the shown view models, deduplicated with Distinct
		/// before SetProjects looks them up by Id.
		/// </summary>
		public object OrderByNameCommand
		{
			get
			{
				return new MvxCommand<ProjectViewModel>(project =>
				{
					SelectedOrderedBy = OrderedBy.Name;

					SetProjects(Projects.Safe().Select(p => p.Project), Projects.Safe().Select(p => p.Organization).Distinct());
				});
			}
		}
		/// <summary>
		/// Same re-sort as OrderByNameCommand, keyed on project code with name as the tiebreaker.
		/// </summary>
		public object OrderByCodeCommand
		{
			get
			{
				return new MvxCommand<ProjectViewModel>(project =>
				{
					SelectedOrderedBy = OrderedBy.Code;

					SetProjects(Projects.Safe().Select(p => p.Project), Projects.Safe().Select(p => p.Organization).Distinct());
				});
			}
		}
		/// <summary>
		/// Same re-sort, with higher roles listed first.
		/// </summary>
		public object OrderByRoleCommand
		{
			get
			{
				return new MvxCommand<ProjectViewModel>(project =>
				{
					SelectedOrderedBy = OrderedBy.Role;

					SetProjects(Projects.Safe().Select(p => p.Project), Projects.Safe().Select(p => p.Organization).Distinct());
				});
			}
		}

		/// <summary>
		/// Same re-sort, grouping projects by organization name.
		/// </summary>
		public object OrderByOrganizationCommand
		{
			get
			{
				return new MvxCommand<ProjectViewModel>(project =>
				{
					SelectedOrderedBy = OrderedBy.Organization;

					SetProjects(Projects.Safe().Select(p => p.Project), Projects.Safe().Select(p => p.Organization).Distinct());
				});
			}
		}

		/// <summary>
		/// Same re-sort, with the most recently modified projects first.
		/// </summary>
		public object OrderByLastUpdateCommand
		{
			get
			{
				return new MvxCommand<ProjectViewModel>(project =>
				{
					SelectedOrderedBy = OrderedBy.LastUpdate;

					SetProjects(Projects.Safe().Select(p => p.Project), Projects.Safe().Select(p => p.Organization).Distinct());
				});
			}
		}

		private ICommand? _projectSelected;
		public ICommand ProjectSelected => _projectSelected ??= new MvxAsyncCommand<ProjectViewModel>(async p =>
		{
			// Takes the current sync status once. If a different project is syncing and the chosen
			// project is writable, the skip-sync modal is shown, and choosing to skip cancels the
			// navigation.
			var syncStatus = await _globalSyncService.GetAndObserveSyncStatus(false).FirstOrDefaultAsync();
			if (p.Project.IsReadOnly == false &&
				(syncStatus != null && syncStatus.ProjectId != p.Project.Id) && syncStatus.State == SyncState.InProgress)
			{
				var syncSkipResult = await ShowViewModelWithResult<SkipSyncModalViewModel, Guid, SkipSyncModalViewModel.ReturnParams>(p.Project.Id);
				if (syncSkipResult.SkipSync)
					return;
			}
			var projectId = p.Project.Id;
			// Whether local data already exists is checked before navigating. It is passed as the
			// second Progress argument, negated, so that argument is true when the project has
			// never been synced.
			bool projectDataExists = await _projectSyncService.ProjectDataExists(projectId);

			// Photo setup for the project starts in the background and is not awaited.
			_photoService.InitProject(projectId).FireAndForget();

			// The progress scope is disposed when this lambda returns, which happens right after
			// navigation starts, because the navigation is not awaited.
			using var _ = Progress(true, !projectDataExists);
			// Do not await as this is a big loading time
			#pragma warning disable CS4014
			ShowViewModel<FolderViewModel, FolderNavModel>(new FolderNavModel() { ProjectId = projectId });
			#pragma warning restore CS4014
		});

		public ICommand UpgradeTrialCommand
		{
			get;
			private set;
		}

		public ICommand MoreInfoCommand
		{
			get;
			private set;
		}

		public ICommand OpenCreateProjectSiteCommand
		{
			get;
			private set;
		}

		public ICommand OpenOfflineSurveyCommand
		{
			get;
			private set;
		}

		public ICommand DismissOfflineSurveyBannerCommand
		{
			get;
			private set;
		}

		private bool _isUserAdminOnAnyProject;
		public bool IsUserAdminOnAnyProject
		{
			get => _isUserAdminOnAnyProject;
			private set => SetProperty(ref _isUserAdminOnAnyProject, value);
		}

		private bool _showTrialBanner;
		public bool ShowTrialBanner
		{
			get => _showTrialBanner;
			private set => SetProperty(ref _showTrialBanner, value);
		}

		private string? _trialDaysRemainingFormatted;
		public string? TrialDaysRemainingFormatted
		{
			get => _trialDaysRemainingFormatted;
			private set => SetProperty(ref _trialDaysRemainingFormatted, value);
		}

		private int _trialDaysRemaining;
		public int TrialDaysRemaining
		{
			get => _trialDaysRemaining;
			private set => SetProperty(ref _trialDaysRemaining, value);
		}

		private async Task NavigateToUpgradeTrial()
		{
			// After a successful upgrade, the account is reloaded from the service and the banner
			// is recomputed from the new trial state. A cancelled upgrade changes nothing.
			var upgradeSuccessful = await ShowViewModelWithResult<SubscriptionsViewModel, bool, bool>(true);
			if (upgradeSuccessful)
			{
				await AccountService.RefreshAccount();
				RefreshTrialBanner();
			}
		}

		private void NavigateToMoreInfo()
		{
			ShowViewModel<SubscriptionMoreInfoViewModel>();
		}

		private void OpenCreateProjectSite()
		{
			// The target URL is a localized string, so each language can point to its own page.
			DeviceInfo.OpenUrl(Localize("create_project_site_url"));
		}

		private void OpenOfflineSurvey()
		{
			DeviceInfo.OpenUrl(Localize("offline_survey_banner_url"));
		}

		private async Task DismissOfflineSurveyBanner()
		{
			// The banner is hidden through the shared context manager, which
			// ShowOfflineSurveyBanner reads.
			_contextManager.OfflineSurveyAvailable = false;
			await RaisePropertyChanged(nameof(ShowOfflineSurveyBanner));

			// Increment the number of times the banner has been dismissed
			int count = await AccountService.GetSetting(HomeViewModel.OfflineSurveyDismissCountKey, 0);
			await AccountService.SetSetting(HomeViewModel.OfflineSurveyDismissCountKey, (++count).ToString());
		}

		private ICommand? _openWebPortal;
		public ICommand OpenWebPortal => _openWebPortal ??= new MvxAsyncCommand(
			async () =>
			{
				var baseUrl = await _resourceService.GetWebAppBaseUrl();
				var organizations = await _organizationService.GetOrganizations();
				var adminOrganizations = organizations.Where(o => o.OrganizationRole >= OrganizationRole.Manager);

				// With exactly one admin organization, the URL opens that organization's projects
				// directly. With none or several, it opens the organization picker. Both URLs
				// carry the escaped email and the authorization server id.
				var url = adminOrganizations.Count() != 1
					// Browser login
					? $"{baseUrl}/account/select-organization?email={Uri.EscapeDataString(AccountService.Account!.Email!)}&authserver={Uri.EscapeDataString(_authorizationServerService.CurrentAuthorizationServer.Id.ToString())}"
					// Direct web portal login
					: $"{baseUrl}/{adminOrganizations.First().Id}/root/projects?email={Uri.EscapeDataString(AccountService.Account!.Email!)}&authserver={Uri.EscapeDataString(_authorizationServerService.CurrentAuthorizationServer.Id.ToString())}";

				var navParam = new LegacyNavigationModel()
				{
					Data =
					{
						["url"] = url,
						["cacheId"] = AccountService.Account!.UserServerId.ToString()
					}
				};
				await NavigationService.Navigate<EmbeddedWebBrowserViewModel, LegacyNavigationModel>(navParam);
			},
			() => IsConnected);

		private bool _refreshing;
		/// <summary>
		/// Bound busy flag that also serves as the RefreshCommand's can-execute, so a second
		/// pull-to-refresh cannot start while one is running.
		/// </summary>
		public bool Refreshing
		{
			get => _refreshing;
			set => SetProperty(ref _refreshing, value);
		}

		private ICommand? _refreshCommand;
		public ICommand RefreshCommand => _refreshCommand ??= new MvxAsyncCommand(
			async () =>
			{
				Refreshing = true;
				// A user refresh always resets the sync contexts and rebuilds the list, even when
				// the sync reports no change.
				await Refresh(onlyIfUpdated: false, forceSync: true);
				Refreshing = false;
			},
			() => !Refreshing);

		/// <summary>
		/// Account-setting key for the offline-survey banner's dismissal counter.
		/// </summary>
		private const string OfflineSurveyDismissCountKey = "OfflineSurveyDismissCount";
	}
}
