namespace LannoDor.Client.Entities
{
    public class WorkflowNotificationInstallationSetting
    {
    }
}
