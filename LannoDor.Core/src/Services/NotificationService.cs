/*
 * Registers this device for push notifications with the backend, reads and writes per-project
 * notification settings, and turns a tapped notification into navigation. The backend installation
 * id and the device token are kept as two Setting rows in the signed-in account's user database.
 * Every installation-specific call reads the id from there, so nothing installation-based works
 * until a registration has succeeded. Launch notifications arrive through a weak subscription to
 * the platform service and are stored in _notificationToProcess. NavigateToDestination then
 * handles them under a lock: it syncs the project behind a loading overlay and shows the folder
 * view on top of the home view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Extensions;
using Models.Notifications;
using Models.Notifications.Payloads;
using MvvmCross.Localization;
using MvvmCross.WeakSubscription;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Notifications;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public class NotificationService : INotificationService
{
    private readonly IDatabaseService _db;
    private readonly INotificationServiceClient _client;
    private readonly IAccountService _accountService;
    private readonly INavigationStackService _navigationStackService;
    private readonly ILogger _logger;
    private readonly IProjectSyncService _projectSyncService;
    private readonly GlobalSyncService _globalSync;
    private readonly IProjectService _projectService;
    private readonly ILoadingOverlay _loadingOverlay;
    private readonly IMvxLanguageBinder _languageBinder;

    /// <summary>
    /// The launch notification still waiting to be shown; each new launch notification replaces it,
    /// and it is cleared only once navigation found a view model to navigate from.
    /// </summary>
    private NotificationData _notificationToProcess;

    // Notifications may be processed in as many threads as how many notifications are received by default, 
    // so use a semaphore to run the notification processor one at a time
    private readonly Threading.AsyncLock _navigationLock = new Threading.AsyncLock();

    /// <summary>
    /// Setting keys for the backend installation id, stored as a GUID string, and for the device
    /// token last sent to the backend.
    /// </summary>
    private const string RegisteredPlatformNotificationInstallationIdKey = "RegisteredPlatformNotificationInstallationIdKey";
    private const string RegisteredPlatformNotificationTokenKey = "RegisteredPlatformNotificationTokenKey";

    /// <summary>
    /// Holds the subscription objects returned by WeakSubscribe for the lifetime of the service.
    /// </summary>
    private List<IDisposable> _platformSubscriptions= new List<IDisposable>();

    public NotificationService(
        IDatabaseService db,
        INotificationServiceClient client,
        IAccountService accountService,
        IPlatformNotificationService platformNotificationService,
        INavigationStackService navigationStackService,
        IProjectSyncService projectSyncService,
        GlobalSyncService globalSync,
        IProjectService projectService,
        ILoadingOverlay loadingOverlay,
        IMvxLanguageBinder languageBinder,
        ILoggerFactory loggerFactory)
    {
        _db = db;
        _client = client;
        _accountService = accountService;
        _navigationStackService = navigationStackService;
        _projectSyncService = projectSyncService;
        _globalSync = globalSync;
        _loadingOverlay = loadingOverlay;
        _projectService = projectService;
        _languageBinder = languageBinder;
        _logger = loggerFactory.GetLogger<INotificationService>();

        // Platform events are bound by property name through MvvmCross weak subscriptions, so the
        // platform service keeps no strong reference to this service.
        _platformSubscriptions.Add(
            platformNotificationService.WeakSubscribe<IPlatformNotificationService, NotificationData>(
                nameof(IPlatformNotificationService.LaunchedFromNotification),
                OnAppLaunchedFromNotification));
        _platformSubscriptions.Add(
            platformNotificationService.WeakSubscribe<IPlatformNotificationService, ForegroundNotificationData>(
                nameof(IPlatformNotificationService.ForegroundNotificationReceived),
                OnForegroundNotificationReceived));
    }

    /// <summary>
    /// Chooses between registering, updating or doing nothing from the stored settings. With no
    /// stored installation id it registers. With an id but a missing or different stored token
    /// (stored "A", given "B") it updates that installation. With the same token, response stays
    /// null and nothing is written. Both keys are written only after a successful response, so a
    /// failed call leaves the old state and a later call retries.
    /// </summary>
    public async Task RegisterForPlatformNotificationsOnBackend(string deviceToken, NotificationChannel channel)
    {
        var userDB = await _db.GetUserDatabase(_accountService.Account);
        var settings = await userDB.GetRepository<Setting>();

        var existingInstallation = await settings.Find(RegisteredPlatformNotificationInstallationIdKey);
        var existingToken = await settings.Find(RegisteredPlatformNotificationTokenKey);

        ServerResult<NotificationInstallation> response = null;

        if (existingInstallation == null)
        {
            //first time this device call register on notification installations on backend
            response = await _client.RegisterForNotifications(deviceToken, channel);
        }
        else if (existingToken is null || existingToken.Value != deviceToken)
        {
            // already registered but the token changed, so update it
            response = await _client.UpdateNotificationInstallation(
                installationId: new Guid(existingInstallation.Value),
                deviceToken: deviceToken,
                channel: channel);
        }
        //else->push notification token haven't changed, it's ok just keep on

        if (response?.IsSuccessful ?? false)
        {
            await settings.InsertOrUpdate(new Setting()
            {
                Key = RegisteredPlatformNotificationInstallationIdKey,
                Value = response.Payload.Id.ToString()
            });
            await settings.InsertOrUpdate(new Setting()
            {
                Key = RegisteredPlatformNotificationTokenKey,
                Value = deviceToken
            });
        }
    }

    /// <summary>
    /// Unregisters the stored installation and then removes both keys; if the client call throws,
    /// the keys stay and the next call tries again. With nothing stored it does nothing.
    /// </summary>
    public async Task UnregisterForPlatformNotificationsOnBackend()
    {
        var userDB = await _db.GetUserDatabase(_accountService.Account);
        var settings = await userDB.GetRepository<Setting>();

        var registeredInstallation = await settings.Find(RegisteredPlatformNotificationInstallationIdKey);
        if (registeredInstallation != null)
        {
            // new Guid throws FormatException when the stored value is not a GUID string.
            Guid installationId = new Guid(registeredInstallation.Value);

            await _client.UnregisterForNotifications(installationId);

            await settings.DeleteByKey(RegisteredPlatformNotificationInstallationIdKey);
            await settings.DeleteByKey(RegisteredPlatformNotificationTokenKey);
        }
    }

    /// <summary>
    /// Email defaults are project-wide and need no device installation, unlike the push settings
    /// below; the payload is returned as is.
    /// </summary>
    public async Task<NotificationInstallationSettings> GetDefaultEmailInstallationSettingsForProject(Guid projectId)
        => (await _client.GetDefaultNotificationInstallationSettings(projectId)).Payload;

    public async Task<WorkflowNotificationInstallationSetting[]> GetWorkflowEmailInstallationSettingsForProject(Guid projectId)
        => (await _client.GetWorkflowDefaultNotificationInstallationSettings(projectId)).Payload;

    /// <summary>
    /// Returns null when this device has no registered installation; otherwise asks the backend for
    /// that installation's workflow push settings in the project.
    /// </summary>
    public async Task<WorkflowNotificationInstallationSetting[]> GetWorkflowPushInstallationSettingsForProject(Guid projectId)
    {
        var registeredInstallation = await this.GetRegisteredInstallation();

        if (registeredInstallation != null)
        {
            Guid installationId = new Guid(registeredInstallation.Value);

            return (await _client.GetWorkflowPushInstallationSettingsForProject(projectId, installationId)).Payload;
        }

        return null;
    }

    /// <summary>
    /// Same lookup as above for the general installation settings; null when no installation is
    /// registered.
    /// </summary>
    public async Task<NotificationInstallationSettings> GetInstallationSettingsForProject(Guid projectId)
    {
        var registeredInstallation = await this.GetRegisteredInstallation();
        if (registeredInstallation != null)
        {
            Guid installationId = new Guid(registeredInstallation.Value);

            return (await _client.GetNotificationInstallationSettings(installationId, projectId)).Payload;
        }

        return null;
    }

    public Task SetDefaultEmailInstallationSettingsForProject(Guid projectId, NotificationInstallationSettings settings)
        => _client.SetDefaultNotificationInstallationSettings(projectId, settings);

    public async Task<ServerResult> SetWorkflowEmailInstallationSettingsForProject(Guid projectId, WorkflowNotificationInstallationSetting[] settings)
        => await _client.SetWorkflowNotificationInstallationSettings(projectId, settings);

    /// <summary>
    /// Does nothing when no installation is registered, so settings for an unregistered device are
    /// never sent.
    /// </summary>
    public async Task SetInstallationSettingsForProject(Guid projectId, NotificationInstallationSettings settings)
    {
        var userDB = await _db.GetUserDatabase(_accountService.Account);
        var settingRepo = await userDB.GetRepository<Setting>();

        var registeredInstallation = await settingRepo.Find(RegisteredPlatformNotificationInstallationIdKey);
        if (registeredInstallation != null)
        {
            Guid installationId = new Guid(registeredInstallation?.Value);

            await _client.SetNotificationInstallationSettings(installationId, projectId, settings);
        }
    }

    /// <summary>
    /// Reads the stored installation id row for the current account, or null while no registration
    /// has succeeded.
    /// </summary>
    private async Task<Setting?> GetRegisteredInstallation()
    {
        var userDB = await _db.GetUserDatabase(_accountService.Account);
        var settingRepo = await userDB.GetRepository<Setting>();

        return await settingRepo.Find(RegisteredPlatformNotificationInstallationIdKey);
    }


    #region Handling notification

    /// <summary>
    /// Retries navigation with whatever notification is still pending, for example one stored while
    /// no view model was on the navigation stack; with nothing pending it only logs.
    /// </summary>
    public void ProcessLaunchNotification()
    {
        NavigateToDestination().FireAndForget();
    }

    /// <summary>
    /// A null notification is ignored and leaves any pending one in place; otherwise it replaces
    /// the pending one and navigation starts without being awaited.
    /// </summary>
    private void OnAppLaunchedFromNotification(object sender, NotificationData notification)
    {
        if (notification is not null)
        {
            _notificationToProcess = notification;
            NavigateToDestination().FireAndForget();
        }
    }

    private void OnForegroundNotificationReceived(object sender, ForegroundNotificationData notification)
    {
    }

    /// <summary>
    /// Runs under _navigationLock, so concurrent calls queue up and each sees what the previous one
    /// left in _notificationToProcess; after one succeeds, the next finds nothing and returns.
    /// </summary>
    private async Task NavigateToDestination()
    {
        using (await _navigationLock.LockAsync())
        {
            // we need to check in lock, data could have changed in the meantime
            if (_notificationToProcess?.Data == null || _notificationToProcess.Destination == NotificationDestination.None || _navigationStackService == null)
            {
                _logger.Log(LogLevel.Info, "Failed to navigate to destination because notification is empty.");
                return;
            }

            BaseViewModel? topVm = null;
            try
            {
                // The payload must carry a project id; when it cannot be read, topVm is still
                // null, so the finally block keeps the notification pending.
                var navigationModel = _notificationToProcess.GetPayload<ProjectNavigationModel>();
                if (navigationModel == null)
                {
                    _logger.Log(LogLevel.Info, "Failed to navigate to project because _notificationToProcess.GetPayload<ProjectNavigationModel> failed to deserialize: " +
                        string.Join(Environment.NewLine, _notificationToProcess.Data));
                    return;
                }

                var projectId = navigationModel.ProjectId;

                // Syncing first brings the project's data to the device before its folder view
                // opens; an exception here propagates and leaves the notification pending.
                await DeltaSyncProjectAndIgnoreThrottle(projectId);

                // Navigation starts from the top of the navigation stack; with an empty stack
                // nothing is shown, and the notification stays pending for
                // ProcessLaunchNotification.
                topVm = _navigationStackService.GetNavigationStackViewModels().Safe().LastOrDefault();
                // Shows the folder view and clears the stack back to the home view, passing the
                // project id and the serialized notification as parameters.
                topVm?.ShowViewModelAndClearTop<Core.ViewModels.Browse.FolderViewModel>(
                    typeof(Core.ViewModels.HomeViewModel),
                    new
                    {
                        projectId = projectId,
                        notification = _notificationToProcess.Serialize()
                    });
            }
            finally
            {
                // the notification is consumed only once a view model could be shown
                if (topVm != null)
                    _notificationToProcess = null;
            }

            
        }
    }

    /// <summary>
    /// Shows the loading overlay with the localized "progress_loading" text until both syncs
    /// finish; the using block removes it even when a sync throws. When the project is not found
    /// locally, the project list is synced first, so a project the device has never seen can still
    /// be synced.
    /// </summary>
    private async Task DeltaSyncProjectAndIgnoreThrottle(Guid projectId)
    {
        using (_loadingOverlay.Show(true, true, _languageBinder.GetText("progress_loading")))
        {
            if (await _projectService.GetSimpleProject(projectId) == null)
            {
                await _projectSyncService.SyncProjectList(true);
            }
            await _globalSync.SyncProject(projectId, true);
        }
    }

    #endregion
}
