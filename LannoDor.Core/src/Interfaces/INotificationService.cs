/*
 * Declares notification handling. It covers registering or unregistering a device token for a
 * channel, per-project installation settings in default-email and current forms, handling a launch
 * notification, and workflow email and push settings.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using System;
using System.Threading.Tasks;
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Core.Interfaces
{
    public interface INotificationService
    {
        Task RegisterForPlatformNotificationsOnBackend(string deviceToken, NotificationChannel channel);
        Task UnregisterForPlatformNotificationsOnBackend();
        Task<NotificationInstallationSettings> GetDefaultEmailInstallationSettingsForProject(Guid projectId);
        Task<NotificationInstallationSettings> GetInstallationSettingsForProject(Guid projectId);
        Task SetDefaultEmailInstallationSettingsForProject(Guid projectId, NotificationInstallationSettings settings);
        Task SetInstallationSettingsForProject(Guid projectId, NotificationInstallationSettings settings);
        void ProcessLaunchNotification();
        Task<WorkflowNotificationInstallationSetting[]> GetWorkflowEmailInstallationSettingsForProject(Guid projectId);
        Task<WorkflowNotificationInstallationSetting[]> GetWorkflowPushInstallationSettingsForProject(Guid projectId);
        /// <summary>
        /// The only setter here that returns a ServerResult; the other setters return a plain Task.
        /// </summary>
        Task<ServerResult> SetWorkflowEmailInstallationSettingsForProject(Guid projectId, WorkflowNotificationInstallationSetting[] settings);
    }
}
