namespace LannoDor.Core.Models.Notifications
{
    /// <summary>
    /// A push notification that arrived while the app was in the foreground.
    /// </summary>
    public class ForegroundNotificationData
    {
        public string Title { get; set; }

        public string Body { get; set; }

        public NotificationData Notification { get; set; }
    }
}
