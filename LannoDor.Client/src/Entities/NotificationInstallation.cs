namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A device registered for push notifications.
    /// </summary>
    public class NotificationInstallation
    {
        public Guid Id { get; set; }

        public string DeviceToken { get; set; }

        public NotificationChannel Channel { get; set; }
    }

    /// <summary>
    /// The push service a device token belongs to.
    /// </summary>
    public enum NotificationChannel
    {
        Apns,
        Fcm,
        Wns,
    }
}
