// Stands for the platform's IPlatformNotificationService (push notifications): the desktop
// stand-in has no push service, so it never registers; notifications shown are recorded.
using LannoDor.Core.Models.Notifications;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class PlatformNotificationService : IPlatformNotificationService
{
    public event EventHandler<RegistrationInfo> RegistrationSucceeded;
    public event EventHandler<string> RegistrationFailed;
    public event EventHandler<NotificationData> LaunchedFromNotification;
    public event EventHandler<ForegroundNotificationData> ForegroundNotificationReceived;

    public bool HasPushNotificationSupport => false;

    public string RegisteredNotificationToken => null;

    public List<ForegroundNotificationData> Displayed { get; } = new();

    public bool MarkedAsRead { get; private set; }

    public void RegisterForNotificationsOnDevice() => RegistrationFailed?.Invoke(this, "No push notification service on this platform");

    public void MarkNotificationsAsRead() => MarkedAsRead = true;

    public void DisplayForegroundNotification(ForegroundNotificationData foregroundNotification)
    {
        lock (Displayed) Displayed.Add(foregroundNotification);
    }

    /// <summary>What the platform does when the user opens the app from a notification.</summary>
    public void OpenFromNotification(NotificationData data) => LaunchedFromNotification?.Invoke(this, data);
}
