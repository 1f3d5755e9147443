using System;
using LannoDor.Core.Models.Notifications;

namespace Models.Notifications.Payloads
{
    /// <summary>
    /// The navigation model that is used within the push notification 
    /// payload that is sent from the server. Used to determine where to 
    /// navigate to when the device receives a push notification and is tapped into
    /// </summary>
    public class FolderNavigationModel : ProjectNavigationModel
    {
        /// <summary>
        /// The folder path to navigate to
        /// </summary>
        /// <remarks>
        /// (not to be confused with <see cref="LegacyFolderNavigationModel"/> which is for the
        /// legacy (mobile 4.4 or earlier) notification system)
        /// </remarks>
        public Guid[] FolderIds { get; set; }
    }
}
