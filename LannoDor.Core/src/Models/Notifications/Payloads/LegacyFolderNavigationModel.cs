using System;
using LannoDor.Core.Models.Notifications;

namespace Models.Notifications.Payloads
{
    /// <summary>
    /// The navigation model that is used within the push notification 
    /// payload that is sent from the server. Used to determine where to 
    /// navigate to when the device receives a push notification and is tapped into
    /// </summary>
    /// <remarks>
    /// This is used for traditional push notifications that cling onto
    /// the mobile 4.4 or earlier logic (backwords compatibility).
    /// (not to be confused with <see cref="FolderNavigationModel"/> which is for the
    /// new "labels" iteration system in mobile v5)
    /// </remarks>
    public class LegacyFolderNavigationModel : ProjectNavigationModel
    {
        /// <summary>
        /// The folder to navigate to
        /// </summary>
        public Guid? FolderId { get; set; }
    }
}
