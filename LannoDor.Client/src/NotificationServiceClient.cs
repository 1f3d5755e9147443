/*
 * Sends device push registrations and per-project notification settings to the server, one HTTP
 * request per call, each pending response handed to ToServerResult. Registration calls work on
 * notifications/installations by installation id. Settings calls sit under the project path and
 * split into the project's e-mail defaults and one installation's push settings; the e-mail
 * defaults have a workflow read and write, the installation settings a workflow read. Only the
 * injected HttpClient is kept as state.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    /// <summary>
    /// Installations under notifications/installations; a project's settings under
    /// project/{projectId}/notifications.
    /// </summary>
    public class NotificationServiceClient : INotificationServiceClient
    {
        private readonly HttpClient _httpClient;

        public NotificationServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Like the issue paths, this one is relative with no leading slash, so it is joined to the
        /// client's base address.
        /// </summary>
        private static string Settings(Guid projectId) => $"project/{projectId}/notifications";

        public Task<ServerResult<NotificationInstallation>> RegisterForNotifications(string deviceToken, NotificationChannel channel)
        {
            // The body fills only DeviceToken and Channel; the installation id that the later
            // calls need comes from this call's result.
            return _httpClient.PostAsJsonAsync("notifications/installations", new NotificationInstallation { DeviceToken = deviceToken, Channel = channel })
                .ToServerResult<NotificationInstallation>();
        }

        public Task<ServerResult<NotificationInstallation>> UpdateNotificationInstallation(Guid installationId, string deviceToken, NotificationChannel channel)
        {
            // The installation id goes both in the path and in the body's Id.
            return _httpClient.PutAsJsonAsync($"notifications/installations/{installationId}", new NotificationInstallation { Id = installationId, DeviceToken = deviceToken, Channel = channel })
                .ToServerResult<NotificationInstallation>();
        }

        public Task<ServerResult> UnregisterForNotifications(Guid installationId)
        {
            return _httpClient.DeleteAsync($"notifications/installations/{installationId}").ToServerResult();
        }

        public Task<ServerResult<NotificationInstallationSettings>> GetDefaultNotificationInstallationSettings(Guid projectId)
        {
            // The project's defaults live under the email segment, which the workflow defaults
            // below extend with /workflows.
            return _httpClient.GetAsync($"{Settings(projectId)}/email").ToServerResult<NotificationInstallationSettings>();
        }

        public Task<ServerResult> SetDefaultNotificationInstallationSettings(Guid projectId, NotificationInstallationSettings settings)
        {
            return _httpClient.PutAsJsonAsync($"{Settings(projectId)}/email", settings).ToServerResult();
        }

        /// <summary>
        /// Takes installationId before projectId, but the path puts the project first:
        /// project/{projectId}/notifications/installations/{installationId}.
        /// </summary>
        public Task<ServerResult<NotificationInstallationSettings>> GetNotificationInstallationSettings(Guid installationId, Guid projectId)
        {
            return _httpClient.GetAsync($"{Settings(projectId)}/installations/{installationId}").ToServerResult<NotificationInstallationSettings>();
        }

        public Task<ServerResult> SetNotificationInstallationSettings(Guid installationId, Guid projectId, NotificationInstallationSettings settings)
        {
            // Uses the same path as the read above, so a setting read there is written back here
            // with a PUT.
            return _httpClient.PutAsJsonAsync($"{Settings(projectId)}/installations/{installationId}", settings).ToServerResult();
        }

        public Task<ServerResult<WorkflowNotificationInstallationSetting[]>> GetWorkflowDefaultNotificationInstallationSettings(Guid projectId)
        {
            return _httpClient.GetAsync($"{Settings(projectId)}/email/workflows").ToServerResult<WorkflowNotificationInstallationSetting[]>();
        }

        public Task<ServerResult> SetWorkflowNotificationInstallationSettings(Guid projectId, WorkflowNotificationInstallationSetting[] settings)
        {
            return _httpClient.PutAsJsonAsync($"{Settings(projectId)}/email/workflows", settings).ToServerResult();
        }

        /// <summary>
        /// Here projectId comes first in the parameters, unlike the two installation settings calls
        /// above; the path adds /workflows to the installation settings path.
        /// </summary>
        public Task<ServerResult<WorkflowNotificationInstallationSetting[]>> GetWorkflowPushInstallationSettingsForProject(Guid projectId, Guid installationId)
        {
            return _httpClient.GetAsync($"{Settings(projectId)}/installations/{installationId}/workflows").ToServerResult<WorkflowNotificationInstallationSetting[]>();
        }
    }
}
