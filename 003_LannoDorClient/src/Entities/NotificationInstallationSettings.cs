namespace LannoDor.Client.Entities
{
    public class NotificationInstallationSettings
    {
    }
}
