namespace LannoDor.Client.Entities
{
    /// <summary>
    /// Whether the workflows of one workflow type notify the user.
    /// </summary>
    public class WorkflowNotificationInstallationSetting
    {
        public Guid Id { get; set; }

        public Guid WorkflowTypeId { get; set; }

        public bool IsEnabled { get; set; }
    }
}
