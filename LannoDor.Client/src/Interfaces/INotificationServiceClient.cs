/*
 * Declares the calls for device push registrations and per-project notification settings. Register
 * returns the installation, and its id is what update, unregister and the per-installation
 * settings calls take. Settings come in two kinds: the project's defaults and one installation's
 * own settings, each with a workflow list. Every answer comes wrapped in a ServerResult.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Client.Interfaces
{
    /// <summary>
    /// Push registrations of devices and, per project, which events notify the user by push (per
    /// installation) or by e-mail (the defaults).
    /// </summary>
    public interface INotificationServiceClient
    {
        /// <summary>
        /// Takes only the device token and channel; later calls in this interface need the
        /// installation id from its result.
        /// </summary>
        Task<ServerResult<NotificationInstallation>> RegisterForNotifications(string deviceToken, NotificationChannel channel);

        Task<ServerResult<NotificationInstallation>> UpdateNotificationInstallation(Guid installationId, string deviceToken, NotificationChannel channel);

        Task<ServerResult> UnregisterForNotifications(Guid installationId);

        Task<ServerResult<NotificationInstallationSettings>> GetDefaultNotificationInstallationSettings(Guid projectId);

        Task<ServerResult> SetDefaultNotificationInstallationSettings(Guid projectId, NotificationInstallationSettings settings);

        /// <summary>
        /// Takes installationId before projectId, while the workflow read at the end takes them the
        /// other way round.
        /// </summary>
        Task<ServerResult<NotificationInstallationSettings>> GetNotificationInstallationSettings(Guid installationId, Guid projectId);

        Task<ServerResult> SetNotificationInstallationSettings(Guid installationId, Guid projectId, NotificationInstallationSettings settings);

        /// <summary>
        /// Workflow settings travel as arrays, one entry per workflow, unlike the single settings
        /// object above.
        /// </summary>
        Task<ServerResult<WorkflowNotificationInstallationSetting[]>> GetWorkflowDefaultNotificationInstallationSettings(Guid projectId);

        Task<ServerResult> SetWorkflowNotificationInstallationSettings(Guid projectId, WorkflowNotificationInstallationSetting[] settings);

        Task<ServerResult<WorkflowNotificationInstallationSetting[]>> GetWorkflowPushInstallationSettingsForProject(Guid projectId, Guid installationId);
    }
}
