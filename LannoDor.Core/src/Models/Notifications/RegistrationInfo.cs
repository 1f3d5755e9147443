/*
 * Settable pair of a notification token and its NotificationChannel.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Core.Models.Notifications
{
    public class RegistrationInfo
    {
        public string Token { get; set; }
        public NotificationChannel Channel { get; set; }
    }
}
