using LannoDor.Core.Models.Notifications;

namespace Models.Notifications
{
    /// <summary>
    /// The notification model that is sent from the server,
    /// which is decapsulated on the device side
    /// </summary>
    public class PushNotificationModel
    {
        /// <summary>
        /// Title of the message shown to the user
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Body of the message shown to the user
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Where the push notification request originated from
        /// </summary>
        public NotificationDestination Origin { get; set; }

        /// <summary>
        /// The payload of the notification. This is a
        /// serialized json from the server that can be deserialized
        /// into the correct Models.Notifications.Payloads object
        /// based on <see cref="Origin"/>
        /// </summary>
        protected string Payload { get; }
    }
}
