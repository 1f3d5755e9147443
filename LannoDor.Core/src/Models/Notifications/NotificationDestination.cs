/*
 * Notification targets; None is 0, so an unset value means None.
 */
namespace LannoDor.Core.Models.Notifications
{
    public enum NotificationDestination
    {
        None,
        Folder,
        IssueList,
    }
}
