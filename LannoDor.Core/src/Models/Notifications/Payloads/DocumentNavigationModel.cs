using System;
using LannoDor.Core.Models;
using LannoDor.Core.Models.Notifications;

namespace Models.Notifications.Payloads
{
    /// <summary>
    /// The navigation model that is used within the push notification 
    /// payload that is sent from the server. Used to determine where to 
    /// navigate to when the device receives a push notification and is tapped into
    /// </summary>
    public class DocumentNavigationModel : FolderNavigationModel
    {
        /// <summary>
        /// What document Id to navigate to
        /// </summary>
        public Guid DocumentId { get; set; }

        /// <summary>
        /// Which page of the PDF to navigate to and display
        /// </summary>
        public int? PageNumber { get; set; }

        /// <summary>
        /// For internal links, this is where to horizontaly scroll to when the document is opened
        /// </summary>
        public int? ScrollToX { get; set; }

        /// <summary>
        /// For internal links, this is where to verticaly scroll to when the document is opened
        /// </summary>
        public int? ScrollToY { get; set; }
    }
}
