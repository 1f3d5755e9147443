using System;
using LannoDor.Core.Models.Notifications;

namespace Models.Notifications.Payloads
{
    /// <summary>
    /// The navigation model that is used within the push notification 
    /// payload that is sent from the server. Used to determine where to 
    /// navigate to when the device receives a push notification and is tapped into
    /// </summary>
    public class ProjectNavigationModel
    {
        /// <summary>
        /// The project Id of where the notification 
        /// will be navigated to when the notification is is tapped
        /// </summary>
        public Guid ProjectId { get; set; }
    }
}
