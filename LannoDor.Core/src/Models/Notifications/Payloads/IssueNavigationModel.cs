using System;
using Models.Notifications;

namespace Models.Notifications.Payloads
{
    /// <summary>
    /// The navigation model that is used within the push notification 
    /// payload that is sent from the server. Used to determine where to 
    /// navigate to when the device receives a push notification and is tapped into
    /// </summary>
    public class IssueNavigationModel : ProjectNavigationModel
    {
        /// <summary>
        /// The issue Id to display when navigating
        /// </summary>
        public Guid? IssueId { get; set; }

        /// <summary>
        /// The labels to show to the issue list
        /// </summary>
        public IssueNotificationFilters Filters { get; set; }
    }
}
