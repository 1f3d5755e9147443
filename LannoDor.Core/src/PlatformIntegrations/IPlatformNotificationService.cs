/*
 * Push notification contract: success and failure events for registration sit beside
 * RegisterForNotificationsOnDevice, and launch-from-notification and foreground arrivals are
 * raised as events. DisplayForegroundNotification shows a given foreground notification, and the
 * token is read back from RegisteredNotificationToken.
 */
using System;
using LannoDor.Core.Models.Notifications;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IPlatformNotificationService
    {
		event EventHandler<RegistrationInfo> RegistrationSucceeded;
		event EventHandler<string> RegistrationFailed;
		event EventHandler<NotificationData> LaunchedFromNotification;
		event EventHandler<ForegroundNotificationData> ForegroundNotificationReceived;

		bool HasPushNotificationSupport { get; }

		string RegisteredNotificationToken { get; }

		void RegisterForNotificationsOnDevice();

		void MarkNotificationsAsRead();
        
        void DisplayForegroundNotification(ForegroundNotificationData foregroundNotification);
    }
}
